-- The business layer's tables, in SQL Server's dialect. The SQL Server stand-in (stubs/SqlServer)
-- applies this file when it starts and leaves tables that already exist as they are.
create table Counter (
    id uniqueidentifier not null primary key,
    name nvarchar(200) not null,
    count int not null
);

create table CounterRecord (
    Id uniqueidentifier not null primary key,
    CounterId uniqueidentifier not null,
    Ip nvarchar(64) null,
    ApiIsSuccessed bit not null,
    ApiMessage nvarchar(2000) null,
    BusinessIsSuccessed bit not null,
    BusinessMessage nvarchar(2000) null,
    Count int not null,
    Time datetime not null
);

create table shutdownconfigs (
    id uniqueidentifier not null primary key,
    name nvarchar(200) not null,
    isdefault bit not null,
    startuptime time not null,
    shutdowntime time not null,
    Monday bit not null,
    Tuesday bit not null,
    Wednesday bit not null,
    Thursday bit not null,
    Friday bit not null,
    Saturday bit not null,
    Sunday bit not null
);

create table shutdownconfigexceptions (
    id uniqueidentifier not null primary key,
    shutdownconfigid uniqueidentifier not null,
    type int not null,
    date date not null
);

create table shutdownconfigterminalrelations (
    id uniqueidentifier not null primary key,
    shutdownconfigid uniqueidentifier not null,
    terminalid nvarchar(100) not null
);

create table WorkflowResults (
    Id uniqueidentifier not null primary key,
    WorkflowName nvarchar(200) not null,
    IsEnd bit not null,
    BeginTime datetime not null,
    EndTime datetime null
);

create table WorkflowTracks (
    Id uniqueidentifier not null primary key,
    ResultId uniqueidentifier not null,
    HandleMode int not null,
    Path nvarchar(1000) null,
    Time datetime not null
);

-- Desktop modules reported per product (SSMProvider), Available set by hand.
create table SSMModules (
    ProductName nvarchar(200) not null,
    ModuleName nvarchar(200) not null,
    Available bit not null,
    primary key (ProductName, ModuleName)
);
