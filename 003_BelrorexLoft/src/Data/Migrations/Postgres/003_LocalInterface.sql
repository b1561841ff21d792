-- The interface row of the local host: the persistence stage records every message under the empty
-- interface id (and compliance reads them back under it); the correlation lookups join messages to
-- interfaces, so without this row no trace finds the host's messages.
INSERT INTO interfaces (id, org_id, name, directory_path)
VALUES ('00000000-0000-0000-0000-000000000000', '00000000-0000-0000-0000-000000000000', 'local', '')
ON CONFLICT (id) DO NOTHING;
