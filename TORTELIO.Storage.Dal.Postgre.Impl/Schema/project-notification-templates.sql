-- The task notices ProjectNotificationsService sends ("Notification.<kind>.Subject", ".Html";
-- {{username}} who made the change, {{name}} the task, {{url}} its address, {{value}} the new
-- value or comment, {{fields}} the changed fields): a new task, an assignment, a status change,
-- a changed task and a comment. Each is added once.
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT t."Key", t."Value"
FROM (VALUES
    ('Notification.ProjectAddNewTask.Subject', 'Новая задача: {{name}}'),
    ('Notification.ProjectAddNewTask.Html', '<p>{{username}} создал(а) задачу <a href="{{url}}">{{name}}</a></p>'),
    ('Notification.ProjectAssignTask.Subject', 'Вам назначена задача: {{name}}'),
    ('Notification.ProjectAssignTask.Html', '<p>{{username}} назначил(а) задачу <a href="{{url}}">{{name}}</a></p>'),
    ('Notification.ProjectChangedStatus.Subject', 'Изменён статус задачи: {{name}}'),
    ('Notification.ProjectChangedStatus.Html', '<p>{{username}} изменил(а) статус задачи <a href="{{url}}">{{name}}</a></p>'),
    ('Notification.ProjectChangedTask.Subject', 'Изменена задача: {{name}}'),
    ('Notification.ProjectChangedTask.Html', '<p>{{username}} изменил(а) задачу <a href="{{url}}">{{name}}</a></p><pre>{{fields}}</pre>'),
    ('Notification.ProjectAddComment.Subject', 'Комментарий к задаче: {{name}}'),
    ('Notification.ProjectAddComment.Html', '<p>{{username}} прокомментировал(а) задачу <a href="{{url}}">{{name}}</a>:</p><p>{{value}}</p>')
) AS t ("Key", "Value")
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" m WHERE m."Key" = t."Key");
