using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ExPVR.Config
{
    /// <summary>
    /// Moves the video area of a volume whose data start LBA and total sector count both match.
    /// </summary>
    public class VLocationOverride
    {
        public ulong FileStartCluster { get; set; }
        public ulong SectorCount { get; set; }
        public ulong OverrideVideoStartCluster { get; set; }
    }

    public static class ConfigLoader
    {
        /// <summary>
        /// Read once from VideoLocOverrides.xml beside the program.
        /// </summary>
        public static List<VLocationOverride> VideoLocOverrides { get; } = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VideoLocOverrides.xml"));

        private static List<VLocationOverride> Load(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return (List<VLocationOverride>)new XmlSerializer(typeof(List<VLocationOverride>), new XmlRootAttribute("VideoLocOverrides")).Deserialize(stream);
        }
    }
}
