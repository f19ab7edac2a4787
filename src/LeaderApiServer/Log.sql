CREATE TABLE IF NOT EXISTS Logs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Timestamp INTEGER NOT NULL,
    LogFile TEXT,
    Level TEXT,
    Message TEXT,
    SourceContext TEXT,
    Data TEXT
);
CREATE INDEX IF NOT EXISTS Logs_Timestamp ON Logs (Timestamp);
CREATE TABLE IF NOT EXISTS LogsImport (
    FileName TEXT PRIMARY KEY,
    Length INTEGER NOT NULL DEFAULT 0,
    UpdateTimestamp INTEGER NOT NULL DEFAULT 0
);
