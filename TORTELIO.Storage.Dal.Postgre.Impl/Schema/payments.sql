-- The tariffs a new installation offers (no route adds tariffs): the monthly trial (Type 9,
-- MonthlyTrial) that a tenant gets on its first look at its tariff, and a monthly cloud office
-- tariff (Type 0, CloudOffice) that orders are made for. DiskSpace in Mb, PeriodType 0 = Month.
-- Each tariff is added once.
INSERT INTO public."Tariffs" ("Name", "Price", "Type", "GroupId", "Period", "PeriodType", "IsEnabled", "DiskSpace", "DiskSpacePrice", "Discount", "ExternalId")
SELECT t."Name", t."Price", t."Type", 0, 1, 0, 1, t."DiskSpace", 0, 0, t."ExternalId"
FROM (VALUES ('Пробный', 0::real, 9, 5120, 'monthly-trial'), ('Облачный офис', 300::real, 0, 10240, 'cloud-office-month')) AS t ("Name", "Price", "Type", "DiskSpace", "ExternalId")
WHERE NOT EXISTS (SELECT 1 FROM public."Tariffs" x WHERE x."ExternalId" = t."ExternalId");
-- The licence server that LicensesController and LicenseService call (message setting
-- space.license.url): stubs/LicenseServer on this machine. Added once.
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT 'space.license.url', 'http://127.0.0.1:5330'
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" WHERE "Key" = 'space.license.url');
