-- Segment store of one backup: which segments (by MD5, SHA-256 and size) each manifest uses.
CREATE TABLE Objects (
    ObjectId INTEGER PRIMARY KEY AUTOINCREMENT,
    ContainerName TEXT NOT NULL,
    ObjectName TEXT NOT NULL,
    UNIQUE (ContainerName, ObjectName)
);

CREATE TABLE Segments (
    SegmentId INTEGER PRIMARY KEY AUTOINCREMENT,
    MD5Hash BLOB NOT NULL,
    SHA256Hash BLOB NOT NULL,
    Size INTEGER NOT NULL,
    UNIQUE (MD5Hash, SHA256Hash, Size)
);

CREATE TABLE Mapping (
    ObjectId INTEGER NOT NULL REFERENCES Objects(ObjectId) ON DELETE CASCADE,
    SegmentId INTEGER NOT NULL REFERENCES Segments(SegmentId),
    Sequence INTEGER NOT NULL,
    PRIMARY KEY (ObjectId, Sequence)
);

CREATE INDEX MappingSegment ON Mapping(SegmentId);

PRAGMA user_version = 1;
