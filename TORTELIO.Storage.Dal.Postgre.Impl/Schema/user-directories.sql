-- The root directories every user gets (DirectoryService.CopyPattern copies these patterns):
-- their documents (Type 3, MyDocuments), what others shared with them (7, SharedRoot) and their
-- trash (14, GlobalTrash). Each pattern is added once.
INSERT INTO public."DirectoryPatterns" ("Name", "Type", "Order")
SELECT p."Name", p."Type", p."Order"
FROM (VALUES ('Мои документы', 3, 1), ('Доступные мне', 7, 2), ('Корзина', 14, 3)) AS p ("Name", "Type", "Order")
WHERE NOT EXISTS (SELECT 1 FROM public."DirectoryPatterns" d WHERE d."Type" = p."Type");
