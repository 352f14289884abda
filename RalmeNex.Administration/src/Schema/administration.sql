/*
 * Schema of the administration data store (FirebirdAdministrationProvider), Firebird 3.
 * Exactly the tables, columns and generators that the provider's SQL uses; column types follow
 * how the provider binds and reads each value (ids BIGINT, heartbeat frequency in TimeSpan ticks
 * BIGINT, universal id as Guid bytes in CHAR(16) CHARACTER SET OCTETS, flags and sequence
 * SMALLINT, action status INTEGER).
 * Run it with isql-fb on a new database, e.g.
 *   CREATE DATABASE 'localhost:/var/lib/firebird/3.0/data/ralmenex-admin.fdb' DEFAULT CHARACTER SET UTF8;
 *   INPUT 'administration.sql';
 */

CREATE GENERATOR AGENTID;
CREATE GENERATOR PKGID;
CREATE GENERATOR PKGACTIONID;
CREATE GENERATOR PKGDEPLOYMENTID;
CREATE GENERATOR PKGACTIONSTATUSID;
CREATE GENERATOR PKGVARID;

CREATE TABLE AGENT (
    ID                  BIGINT NOT NULL PRIMARY KEY,
    UNIVERSALID         CHAR(16) CHARACTER SET OCTETS,
    NAME                VARCHAR(256),
    DESCRIPTION         VARCHAR(512),
    CREATIONDATE        TIMESTAMP,
    NETWORKADDRESS      VARCHAR(256),
    LOCALID             VARCHAR(128),
    LASTHEARTBEAT       TIMESTAMP,
    HEARTBEATFREQUENCY  BIGINT,
    LOCATIONID          SMALLINT,
    LASTPATCHDATE       TIMESTAMP,
    LASTREBOOTDATE      TIMESTAMP,
    PUBLICKEYHASH       VARCHAR(16)
);

CREATE TABLE AGENTPROPERTY (
    AGENTID             BIGINT,
    NAME                VARCHAR(128),
    PROPERTYVALUE       VARCHAR(1024)
);

CREATE TABLE PKG (
    ID                  BIGINT NOT NULL PRIMARY KEY,
    NAME                VARCHAR(256),
    DESCRIPTION         VARCHAR(512),
    CREATIONDATE        TIMESTAMP,
    ISTEMPLATE          SMALLINT,
    TEMPLATEID          BIGINT,
    CREATEDBY           VARCHAR(50)
);

CREATE TABLE PKGACTION (
    ID                  BIGINT NOT NULL PRIMARY KEY,
    PKGID               BIGINT,
    SEQUENCE            SMALLINT,
    ACTIONTYPE          VARCHAR(512),
    NAME                VARCHAR(128),
    CREATIONDATE        TIMESTAMP,
    CREATEDBY           VARCHAR(50)
);

CREATE TABLE PKGACTIONINPUT (
    PKGACTIONID         BIGINT,
    INPUTNAME           VARCHAR(128),
    INPUTVALUE          VARCHAR(1024)
);

CREATE TABLE PKGDEPLOYMENT (
    ID                  BIGINT NOT NULL PRIMARY KEY,
    PKGID               BIGINT,
    AGENTID             BIGINT,
    CREATIONDATE        TIMESTAMP,
    SCHEDULEDDATE       TIMESTAMP,
    EXECUTIONDATE       TIMESTAMP,
    COMPLETEDDATE       TIMESTAMP,
    CREATEDBY           VARCHAR(50)
);

CREATE TABLE PKGACTIONSTATUS (
    ID                  BIGINT NOT NULL PRIMARY KEY,
    PKGDEPLOYMENTID     BIGINT,
    PKGACTIONID         BIGINT,
    STATUS              INTEGER,
    REPORT              VARCHAR(512),
    STATUSDATE          TIMESTAMP
);

CREATE TABLE PKGVARIABLE (
    ID                  BIGINT NOT NULL PRIMARY KEY,
    PKGID               BIGINT,
    NAME                VARCHAR(128),
    VAL                 VARCHAR(1024)
);

COMMIT;
