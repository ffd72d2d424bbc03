-- PowerTrack schema: run by OnTimeDatabase.UpgradeDatabase(); safe to run again.
CREATE TABLE IF NOT EXISTS "DbVersion" ("Version" int NOT NULL, "MinPowerTrackVersion" int NOT NULL);
INSERT INTO "DbVersion" SELECT 1000, 100 WHERE NOT EXISTS (SELECT 1 FROM "DbVersion");

CREATE TABLE IF NOT EXISTS "Users" ("UserId" serial PRIMARY KEY, "FirstName" text NOT NULL DEFAULT '',
  "LastName" text NOT NULL DEFAULT '', "LoginId" text NOT NULL DEFAULT '', "Password" text NOT NULL DEFAULT '',
  "WindowsId" text NOT NULL DEFAULT '', "UseWindowsAuth" boolean NOT NULL DEFAULT false,
  "IsActive" boolean NOT NULL DEFAULT true, "Rights" text NOT NULL DEFAULT '', "Settings" text NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS "Projects" ("ProjectId" serial PRIMARY KEY, "ParentId" int NOT NULL DEFAULT 0,
  "Name" text NOT NULL, "Description" text NOT NULL DEFAULT '', "IsActive" boolean NOT NULL DEFAULT true,
  "StartDate" timestamp NOT NULL, "DueDate" timestamp NOT NULL);

CREATE TABLE IF NOT EXISTS "StatusTypes" ("Id" serial PRIMARY KEY, "Name" text NOT NULL, "DisplayOrder" int NOT NULL);
CREATE TABLE IF NOT EXISTS "PriorityTypes" ("Id" serial PRIMARY KEY, "Name" text NOT NULL, "DisplayOrder" int NOT NULL);
CREATE TABLE IF NOT EXISTS "SeverityTypes" ("Id" serial PRIMARY KEY, "Name" text NOT NULL, "DisplayOrder" int NOT NULL);

CREATE TABLE IF NOT EXISTS "WorkflowSteps" ("WorkflowStepId" serial PRIMARY KEY, "Name" text NOT NULL,
  "WorkflowStepType" int NOT NULL, "ForceEdit" boolean NOT NULL, "EditType" int NOT NULL,
  "SetStatus" boolean NOT NULL, "StatusTypeId" int NOT NULL, "SetPercentComplete" boolean NOT NULL,
  "PercentComplete" int NOT NULL, "SetCompletionDate" boolean NOT NULL, "CompletionDate" int NOT NULL,
  "ReassignItem" boolean NOT NULL, "ReassignUserId" int NOT NULL);

CREATE TABLE IF NOT EXISTS "Defects" ("DefectId" serial PRIMARY KEY, "Name" text NOT NULL, "ProjectId" int NOT NULL,
  "AssignedToId" int NOT NULL, "ReportedById" int NOT NULL, "StatusTypeId" int NOT NULL, "PriorityTypeId" int NOT NULL,
  "SeverityTypeId" int NOT NULL, "WorkflowStepId" int NOT NULL, "PercentComplete" int NOT NULL,
  "DurationMinutes" int NOT NULL, "ActualMinutes" int NOT NULL, "BuildNumber" text NOT NULL, "BuildNumberOfFix" text NOT NULL,
  "DateFound" timestamp NOT NULL, "DateFixed" timestamp NOT NULL, "Description" text NOT NULL, "Notes" text NOT NULL,
  "ReplicationProcedures" text NOT NULL, "Resolution" text NOT NULL, "LastUpdatedDateTime" timestamp NOT NULL);

CREATE TABLE IF NOT EXISTS "Features" ("FeatureId" serial PRIMARY KEY, "Name" text NOT NULL, "ProjectId" int NOT NULL,
  "AssignedToId" int NOT NULL, "RequestedById" int NOT NULL, "StatusTypeId" int NOT NULL, "PriorityTypeId" int NOT NULL,
  "WorkflowStepId" int NOT NULL, "PercentComplete" int NOT NULL, "DurationMinutes" int NOT NULL, "ActualMinutes" int NOT NULL,
  "PlannedBuildNumber" text NOT NULL, "StartDate" timestamp NOT NULL, "DueDate" timestamp NOT NULL,
  "CompletionDate" timestamp NOT NULL, "Description" text NOT NULL, "Notes" text NOT NULL, "LastUpdatedDateTime" timestamp NOT NULL);

CREATE TABLE IF NOT EXISTS "Filters" ("FilterId" serial PRIMARY KEY, "UserId" int NOT NULL, "Name" text NOT NULL,
  "FilterType" int NOT NULL, "Private" int NOT NULL DEFAULT 0, "FilterString" text NOT NULL);

CREATE TABLE IF NOT EXISTS "AuditTrail" ("AuditId" serial PRIMARY KEY, "ItemType" int NOT NULL, "ItemId" int NOT NULL,
  "Source" int NOT NULL, "AuditDateTime" timestamp NOT NULL);

INSERT INTO "StatusTypes" ("Name", "DisplayOrder") SELECT * FROM (VALUES ('Open', 1), ('In Progress', 2), ('Fixed', 3), ('Closed', 4)) v
  WHERE NOT EXISTS (SELECT 1 FROM "StatusTypes");
INSERT INTO "PriorityTypes" ("Name", "DisplayOrder") SELECT * FROM (VALUES ('High', 1), ('Medium', 2), ('Low', 3)) v
  WHERE NOT EXISTS (SELECT 1 FROM "PriorityTypes");
INSERT INTO "SeverityTypes" ("Name", "DisplayOrder") SELECT * FROM (VALUES ('Critical', 1), ('Major', 2), ('Minor', 3)) v
  WHERE NOT EXISTS (SELECT 1 FROM "SeverityTypes");

-- Step type 0 = defect, 1 = feature. EditType: 0 entire, 1 description, 2 notes, 3 reproduce steps, 4 resolution.
-- Status ids: 1 Open, 2 In Progress, 3 Fixed, 4 Closed. CompletionDate: 0 clear, 1 set. ReassignUserId -1 = current user.
INSERT INTO "WorkflowSteps" ("Name", "WorkflowStepType", "ForceEdit", "EditType", "SetStatus", "StatusTypeId",
  "SetPercentComplete", "PercentComplete", "SetCompletionDate", "CompletionDate", "ReassignItem", "ReassignUserId")
  SELECT * FROM (VALUES
  ('New', 0, false, 0, true, 1, true, 0, false, 0, false, 0),
  ('Start Work', 0, false, 0, true, 2, true, 10, false, 0, true, -1),
  ('Need Steps', 0, true, 3, false, 0, false, 0, false, 0, false, 0),
  ('Fixed', 0, true, 4, true, 3, true, 100, true, 1, false, 0),
  ('Reopened', 0, true, 2, true, 1, true, 0, true, 0, false, 0),
  ('Review', 0, true, 0, false, 0, false, 0, false, 0, false, 0),
  ('Proposed', 1, true, 1, true, 1, true, 0, false, 0, false, 0),
  ('In Development', 1, false, 0, true, 2, true, 50, false, 0, true, -1),
  ('Done', 1, true, 2, true, 4, true, 100, true, 1, false, 0),
  ('Reopened', 1, false, 0, true, 1, false, 0, true, 0, false, 0),
  ('Rework', 1, true, 0, false, 0, false, 0, false, 0, false, 0)) v
  WHERE NOT EXISTS (SELECT 1 FROM "WorkflowSteps");
