-- Framework Manager schema (PostgreSQL). Each table is an entity class name in the plural, its
-- columns the entity's properties; enums are stored as integers.
CREATE TABLE FrameworkTemplates (
    Id uuid PRIMARY KEY, Name text, Description text, Author uuid NOT NULL, FirstName text, LastName text,
    Organisation uuid NOT NULL, Status int NOT NULL, Type int NOT NULL, TypeId uuid, Version int NOT NULL,
    OriginalFramework uuid, Created timestamptz NOT NULL, Updated timestamptz NOT NULL, Availability timestamp NOT NULL,
    ExpiryDate timestamp, MinLevel int, MaxLevel int, LevelOrderBy int NOT NULL, Master boolean NOT NULL,
    Public boolean NOT NULL, "default" boolean NOT NULL, Cpd boolean NOT NULL, Visualise boolean NOT NULL,
    Upvotes int NOT NULL, Downvotes int NOT NULL, Modifier double precision NOT NULL,
    MetaLabel1 text, MetaValue1 text, MetaLabel2 text, MetaValue2 text, MetaLabel3 text, MetaValue3 text,
    MetaLabel4 text, MetaValue4 text, MetaLabel5 text, MetaValue5 text);
CREATE TABLE Competencies (
    Id uuid PRIMARY KEY, Name text, Description text, Category uuid, Framework uuid NOT NULL, ParentId uuid,
    RelationshipId uuid, AssessmentId int, Url text, CompType int);
CREATE INDEX ON Competencies (ParentId);
CREATE INDEX ON Competencies (Framework);
CREATE TABLE AssessmentCriterias (
    Id uuid PRIMARY KEY, CompetencyId uuid NOT NULL, AssessmentTemplateId uuid, Level int NOT NULL, Text text,
    HexColour text, Updated timestamptz NOT NULL);
CREATE INDEX ON AssessmentCriterias (CompetencyId);
CREATE TABLE TargetCriterias (Id uuid PRIMARY KEY, CompetencyId uuid NOT NULL, ObjectId uuid, Target int NOT NULL, Updated timestamptz NOT NULL);
CREATE TABLE Thresholds (Id uuid PRIMARY KEY, CompetencyId uuid NOT NULL, High int NOT NULL, Low int NOT NULL);
CREATE TABLE FrameworkDefaults (Id uuid PRIMARY KEY, Level int NOT NULL, Text text);
CREATE TABLE LevelDefaults (Id uuid PRIMARY KEY, MinLevel int NOT NULL, MaxLevel int NOT NULL);
CREATE TABLE DefaultLevelColours (Id uuid PRIMARY KEY, Level int NOT NULL, HexColour text);
CREATE TABLE CompetencyCatalogues (Id uuid PRIMARY KEY, CatalogueId uuid NOT NULL, HexColour text);
CREATE TABLE FrameworkStyles (Id uuid PRIMARY KEY, FontFamily text, FontSize text);
CREATE TABLE OrganisationFrameworks (Id uuid PRIMARY KEY, FrameworkId uuid NOT NULL, OrganisationId uuid NOT NULL, CreatedBy uuid NOT NULL, CreatedOn timestamp NOT NULL);
CREATE TABLE EvidenceItems (
    Id uuid PRIMARY KEY, PrimaryObjectId uuid NOT NULL, SecondaryObjectId uuid, EvidenceType int,
    Mandatory boolean NOT NULL, Active boolean NOT NULL, Updated timestamp NOT NULL);
CREATE TABLE EvidenceResponses (Id uuid PRIMARY KEY, EvidenceItemId uuid NOT NULL);
CREATE TABLE Versionings (Id uuid PRIMARY KEY, ObjectId uuid NOT NULL, SourceObjectId uuid NOT NULL, Version int NOT NULL, Status int NOT NULL, Created timestamp NOT NULL, CreatedBy uuid NOT NULL);
CREATE TABLE AssessmentGroups (Id uuid PRIMARY KEY, AssessmentTemplateId uuid NOT NULL, UserId uuid NOT NULL, Status int NOT NULL, Updated timestamp NOT NULL);
CREATE TABLE Assessments (
    Id uuid PRIMARY KEY, AssessmentTemplateId uuid NOT NULL, "group" uuid, UserId uuid NOT NULL, Status int NOT NULL,
    Type int NOT NULL, DateStarted timestamp, LastDateUpdated timestamp NOT NULL);

-- Owned by other parts of the larger system; this program reads them (see seed.sql).
CREATE TABLE Organisations (Id uuid PRIMARY KEY, Name text, ParentId uuid);
CREATE TABLE Users (Id uuid PRIMARY KEY, UserName text UNIQUE, FirstName text, LastName text, Roles text, Organisation uuid);
CREATE TABLE JobRoles (Id uuid PRIMARY KEY, Name text);
CREATE TABLE Tasks (Id uuid PRIMARY KEY, Name text);
CREATE TABLE AssessmentTemplates (Id uuid PRIMARY KEY, Name text, Description text, Framework uuid);
CREATE TABLE AssessmentPackages (Id serial PRIMARY KEY, Name text, PackagePath text, Created timestamp NOT NULL DEFAULT now());
CREATE TABLE SystemCategories (Id uuid PRIMARY KEY, Name text UNIQUE);
CREATE TABLE Categories (Id uuid PRIMARY KEY, Name text, SystemCategory uuid);
