-- Stand-in for the recorder's MFS database, which can't be had here: the three tables with the
-- columns that cymeDex.XTV's MfsConnector reads and writes. Values above 32 bits are split into a
-- High and a Low column. shrecId is the row id, so an insert without it lets the database choose.
CREATE TABLE MFS_SHREC (
    shrecId INTEGER PRIMARY KEY,
    shrecMdiEndTimeHigh INTEGER, shrecMdiEndTimeLow INTEGER,
    shrecMdiEndBytesHigh INTEGER, shrecMdiEndBytesLow INTEGER,
    pfilePath TEXT, isToBeDeleted INTEGER, shrecStatus INTEGER, shrecType INTEGER, isGcNeeded INTEGER);
CREATE TABLE MFS_SHRECS_SEG (
    segmentId INTEGER, shrecId INTEGER,
    segStartTimeHigh INTEGER, segStartTimeLow INTEGER, segStartBytesHigh INTEGER, segStartBytesLow INTEGER,
    segEndTimeHigh INTEGER, segEndTimeLow INTEGER, segEndBytesHigh INTEGER, segEndBytesLow INTEGER);
CREATE TABLE MFS_VFILE (
    vfileId INTEGER PRIMARY KEY, vfileShrecId INTEGER,
    vfileMdiStartTimeHigh INTEGER, vfileMdiStartTimeLow INTEGER, vfileMdiEndTimeHigh INTEGER, vfileMdiEndTimeLow INTEGER,
    vfileMdiStartBytesHigh INTEGER, vfileMdiStartBytesLow INTEGER, vfileMdiEndBytesHigh INTEGER, vfileMdiEndBytesLow INTEGER,
    isTemp INTEGER, vfileStatus INTEGER);
