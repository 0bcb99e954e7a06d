-- New users' default contacts (AddDefaultUserRelationMessageHandler reads them at its start):
-- none until an administrator lists contact ids here, comma separated.
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT 'DefaultContactIds', ''
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" WHERE "Key" = 'DefaultContactIds');
