-- The mail templates EmailBuilder fills ("<kind>.Subject", ".Html", ".Text"; {0} the sender's or
-- user's name, {1} the link): a project invitation (InviteEmail), a password reset started by an
-- administrator (ResetPasswordByUserEmail) and an address confirmation (NewEmail). Each is added once.
INSERT INTO public."MessageSettings" ("Key", "Value")
SELECT t."Key", t."Value"
FROM (VALUES
    ('InviteEmail.Subject', 'Приглашение'),
    ('InviteEmail.Html', '<p>{0} приглашает вас: <a href="{1}">{1}</a></p>'),
    ('InviteEmail.Text', '{0} приглашает вас: {1}'),
    ('ResetPasswordByUserEmail.Subject', 'Сброс пароля'),
    ('ResetPasswordByUserEmail.Html', '<p>{0}, чтобы задать новый пароль, откройте ссылку: <a href="{1}">{1}</a></p>'),
    ('ResetPasswordByUserEmail.Text', '{0}, чтобы задать новый пароль, откройте ссылку: {1}'),
    ('NewEmail.Subject', 'Подтверждение адреса электронной почты'),
    ('NewEmail.Html', '<p>{0}, чтобы подтвердить адрес, откройте ссылку: <a href="{1}">{1}</a></p>'),
    ('NewEmail.Text', '{0}, чтобы подтвердить адрес, откройте ссылку: {1}')
) AS t ("Key", "Value")
WHERE NOT EXISTS (SELECT 1 FROM public."MessageSettings" m WHERE m."Key" = t."Key");
