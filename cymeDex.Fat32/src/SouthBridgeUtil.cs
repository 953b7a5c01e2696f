using System.Text.RegularExpressions;

namespace cymeDex.Fat32
{
    public static class SouthBridgeUtil
    {
        /// <summary>
        /// Matches a name against a DOS pattern, where * stands for any run of characters and ? for
        /// one character, without regard to case.
        /// </summary>
        public static bool DosFileNameMatch(string name, string pattern)
        {
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
        }
    }
}
