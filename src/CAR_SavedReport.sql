-- The table saved reports are kept in. Lengths follow CarSavedReportOwner: MaxUserNameLength
-- for UserName, MaxNameLength for Name and SavedByName.
CREATE TABLE CAR_SavedReport (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    UserName VARCHAR(256) NOT NULL,
    Name VARCHAR(200) NOT NULL,
    CARReportDataJson LONGTEXT NOT NULL,
    QuerySql LONGTEXT NULL,
    IsCompanyWide BOOLEAN NOT NULL DEFAULT FALSE,
    SavedByName VARCHAR(200) NULL,
    CreatedDate DATETIME NOT NULL,
    LastRunDate DATETIME NULL
) DEFAULT CHARSET = utf8mb4;
