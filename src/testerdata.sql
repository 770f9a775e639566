-- 测试数据库 testerdata。列的顺序即 UniDBService 按位置读取的顺序，不可调整
create database if not exists testerdata default character set utf8mb4;
use testerdata;

create table if not exists moduledata (
    id int not null auto_increment primary key,
    PN varchar(64) not null default '',
    SN varchar(64) not null default '',
    ArmSN varchar(64) not null default '',
    PCBSN varchar(64) not null default '',
    FWVersion varchar(64) not null default '',
    Type int not null default 0,
    Sensor1SN varchar(64) not null default '',
    Sensor2SN varchar(64) not null default '',
    Sensor3SN varchar(64) not null default '',
    Valve1SN varchar(64) not null default '',
    Valve2SN varchar(64) not null default '',
    Valve3SN varchar(64) not null default '',
    Oper varchar(64) not null default '',
    WorkStation varchar(64) not null default '',
    ValidFlag char(1) not null default 'T',
    DataCreated datetime not null default current_timestamp,
    index (SN)
) default character set utf8mb4;

create table if not exists testdata (
    id int not null auto_increment primary key,
    ModuleSN varchar(64) not null default '',
    TestID int not null default 0,
    TestCodeID int not null default 0,
    PassFail varchar(16) not null default '',
    Result varchar(255) not null default '',
    FixtureName varchar(64) not null default '',
    ImportedDate datetime not null default current_timestamp,
    ValidFlag char(1) not null default 'T',
    Comments varchar(255) not null default '',
    index (ModuleSN)
) default character set utf8mb4;

create table if not exists testspec (
    id int not null auto_increment primary key,
    TestCode varchar(32) not null default '',
    Type varchar(32) not null default '',
    Units varchar(16) not null default '',
    Lower double not null default 0,
    Nominal double not null default 0,
    Upper double not null default 0,
    Description_CN varchar(255) not null default '',
    Description varchar(255) not null default ''
) default character set utf8mb4;
