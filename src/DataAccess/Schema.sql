CREATE TABLE [#_Schema_User_#].[DispatchMessage] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CreateTime] DATETIME NOT NULL,
    [Name] NVARCHAR(255) NOT NULL,
    [Source] NVARCHAR(255) NULL,
    [Data] NVARCHAR(MAX) NULL,
    [UserDefinedKey] NVARCHAR(255) NULL,
    [Status] NVARCHAR(50) NOT NULL,
    [ProcessedTime] DATETIME NULL,
    [Errors] NVARCHAR(MAX) NULL,
    [DoNotProcessUntil] DATETIME NULL,
    [Arguments] NVARCHAR(MAX) NULL
);

CREATE TABLE [#_Schema_User_#].[DispatchMessageType] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(255) NOT NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Active] INT NOT NULL,
    [IsSyncMessage] INT NOT NULL,
    [MessageType] NVARCHAR(50) NULL,
    [Configuration] NVARCHAR(MAX) NULL,
    [PackageId] BIGINT NULL
);

CREATE TABLE [#_Schema_User_#].[DispatchMessageScript] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DispatchMessageTypeId] BIGINT NOT NULL,
    [Script] NVARCHAR(MAX) NULL,
    [CreateTime] DATETIME NOT NULL,
    [Version] BIGINT NOT NULL,
    [IsActive] INT NOT NULL
);

CREATE TABLE [#_Schema_User_#].[DispatchMessageState] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CreateTime] DATETIME NOT NULL,
    [Item] NVARCHAR(255) NOT NULL,
    [StateValue] NVARCHAR(MAX) NULL
);

CREATE TABLE [#_Schema_User_#].[Package] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(255) NOT NULL
);
