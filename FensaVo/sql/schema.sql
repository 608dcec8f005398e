-- Tables the FensaVo library reads and writes in SQL Server.

-- GlobalConfig.LoadFromDB(conn, "sqlserver")
CREATE TABLE Server_Sys_CfgInfo (
    Cfg_Name nvarchar(100) NOT NULL PRIMARY KEY,
    Cfg_Value nvarchar(4000) NULL
);

-- SqlDbMailInfoStore: the mail send queue
CREATE TABLE MailSendQueue (
    id bigint IDENTITY(1,1) PRIMARY KEY,
    mailfrom varchar(255) NULL,
    mailto varchar(255) NULL,
    fromdispname nvarchar(255) NULL,
    senddate datetime NULL,
    subject nvarchar(255) NULL,
    body nvarchar(4000) NULL,
    server varchar(255) NULL,
    port int NULL,
    username varchar(255) NULL,
    userpwd varchar(255) NULL
);
