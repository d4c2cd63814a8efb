ALTER TABLE items ADD COLUMN Note TEXT;
PRAGMA user_version = 2;
