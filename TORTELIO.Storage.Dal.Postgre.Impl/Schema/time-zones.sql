-- The time zones the calendars offer (TimezoneController, CalendarService.GetTimeZones): name and
-- UTC offset as [+-]hh:mm, which CalendarService reads into minutes.
INSERT INTO public."TimeZones" ("Name", "UtcOffset")
SELECT v.name, v.utc_offset FROM (VALUES
    ('Pacific/Honolulu', '-10:00'), ('America/Anchorage', '-09:00'), ('America/Los_Angeles', '-08:00'),
    ('America/Denver', '-07:00'), ('America/Chicago', '-06:00'), ('America/New_York', '-05:00'),
    ('America/Halifax', '-04:00'), ('America/St_Johns', '-03:30'), ('America/Sao_Paulo', '-03:00'),
    ('Atlantic/Azores', '-01:00'), ('UTC', '+00:00'), ('Europe/London', '+00:00'),
    ('Europe/Berlin', '+01:00'), ('Europe/Paris', '+01:00'), ('Europe/Kaliningrad', '+02:00'),
    ('Europe/Kiev', '+02:00'), ('Europe/Moscow', '+03:00'), ('Europe/Samara', '+04:00'),
    ('Asia/Dubai', '+04:00'), ('Asia/Tehran', '+03:30'), ('Asia/Kabul', '+04:30'),
    ('Asia/Yekaterinburg', '+05:00'), ('Asia/Kolkata', '+05:30'), ('Asia/Kathmandu', '+05:45'),
    ('Asia/Omsk', '+06:00'), ('Asia/Novosibirsk', '+07:00'), ('Asia/Krasnoyarsk', '+07:00'),
    ('Asia/Irkutsk', '+08:00'), ('Asia/Shanghai', '+08:00'), ('Asia/Yakutsk', '+09:00'),
    ('Asia/Tokyo', '+09:00'), ('Australia/Adelaide', '+09:30'), ('Asia/Vladivostok', '+10:00'),
    ('Australia/Sydney', '+10:00'), ('Asia/Magadan', '+11:00'), ('Asia/Kamchatka', '+12:00'),
    ('Pacific/Auckland', '+12:00')
) AS v(name, utc_offset)
WHERE NOT EXISTS (SELECT 1 FROM public."TimeZones" t WHERE t."Name" = v.name);
