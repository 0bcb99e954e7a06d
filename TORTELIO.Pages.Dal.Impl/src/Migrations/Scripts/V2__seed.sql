-- Rows the code needs: the user roles that sign-in grants, and the template catalogue
-- (one page template with a child page and one form template).

INSERT INTO roles (name) VALUES ('ROLE_USER'), ('ROLE_ADMIN');

INSERT INTO page_template_categories (id, slug, title_i18n, description_i18n, sort_order)
VALUES ('8a3c1f0e-0c5e-4d8b-9a51-2f7d1c000001', 'work',
        '{"ru": "Работа", "en": "Work"}', '{"ru": "Шаблоны для командной работы", "en": "Templates for teamwork"}', 1);

INSERT INTO page_templates (id, slug, category_id, title_i18n, summary_i18n, preview_html, page_payload, sort_order, is_featured)
VALUES ('8a3c1f0e-0c5e-4d8b-9a51-2f7d1c000101', 'meeting-notes', '8a3c1f0e-0c5e-4d8b-9a51-2f7d1c000001',
        '{"ru": "Протокол встречи", "en": "Meeting notes"}',
        '{"ru": "Повестка, решения и задачи", "en": "Agenda, decisions and action items"}',
        '<h2>Agenda</h2><h2>Decisions</h2><h2>Action items</h2>',
        '{"title": "Meeting notes", "icon": "📝",
          "content": {"html": "<h2>Agenda</h2><ul><li></li></ul><h2>Decisions</h2><ul><li></li></ul><h2>Action items</h2><ul><li></li></ul>"},
          "pageSettings": {"font": "san-serif", "smallText": false, "fullWidth": false, "lock": false},
          "children": [{"title": "Action items", "icon": "✅", "content": {"html": "<ul><li></li></ul>"}}]}',
        1, true);

INSERT INTO form_template_categories (id, slug, title_i18n, description_i18n, sort_order)
VALUES ('8a3c1f0e-0c5e-4d8b-9a51-2f7d1c000002', 'feedback',
        '{"ru": "Обратная связь", "en": "Feedback"}', '{"ru": "Опросы и отзывы", "en": "Surveys and reviews"}', 1);

INSERT INTO form_templates (id, slug, category_id, title_i18n, summary_i18n, preview_ui_config, form_payload, sort_order, is_featured)
VALUES ('8a3c1f0e-0c5e-4d8b-9a51-2f7d1c000201', 'event-feedback', '8a3c1f0e-0c5e-4d8b-9a51-2f7d1c000002',
        '{"ru": "Отзыв о мероприятии", "en": "Event feedback"}',
        '{"ru": "Оценка и комментарий участника", "en": "A participant''s rating and comment"}',
        '{"steps": [{"id": "rating", "title": "How was the event?", "type": "rating"}, {"id": "comment", "title": "Comment", "type": "text"}]}',
        '{"name": "Event feedback", "icon": "⭐",
          "editorConfig": {"steps": [{"id": "rating", "title": "How was the event?", "type": "rating"}, {"id": "comment", "title": "Comment", "type": "text"}]},
          "uiConfig": {"steps": [{"id": "rating", "title": "How was the event?", "type": "rating"}, {"id": "comment", "title": "Comment", "type": "text"}]},
          "settings": {"timeLimitEnabled": false, "authRequired": false, "singleSubmissionOnly": false}}',
        1, true);
