-- The applications behind the modules whose access is given per user or role
-- (ModuleAccessService finds them by these keys, ModuleKeys). Each one is added once.
INSERT INTO public."Applications" ("Key", "Name")
SELECT a."Key", a."Name"
FROM (VALUES ('mail', 'Mail'), ('calendar', 'Calendar'), ('draw', 'Draw'), ('payments', 'Payments'),
             ('contacts', 'Contacts'), ('projects', 'Projects')) AS a ("Key", "Name")
WHERE NOT EXISTS (SELECT 1 FROM public."Applications" x WHERE x."Key" = a."Key");
