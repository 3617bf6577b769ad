-- RhinoGit repository schema, version 1. Every statement tolerates an existing database, so running the
-- script again changes nothing.

CREATE TABLE IF NOT EXISTS repository_state (
  key TEXT PRIMARY KEY,
  value TEXT
);

INSERT OR IGNORE INTO repository_state(key, value) VALUES ('schema_version', '1');

CREATE TABLE IF NOT EXISTS commits (
  id TEXT PRIMARY KEY,
  parent_id TEXT,
  timestamp_utc TEXT NOT NULL,
  command_name TEXT,
  message TEXT,
  author TEXT,
  doc_path TEXT,
  change_count INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS object_versions (
  id TEXT PRIMARY KEY,
  persistent_id TEXT NOT NULL,
  rhino_guid TEXT,
  commit_id TEXT NOT NULL REFERENCES commits(id),
  object_hash TEXT,
  geometry_hash TEXT,
  attributes_hash TEXT,
  change_type TEXT NOT NULL,
  previous_version_id TEXT,
  bbox_min TEXT,
  bbox_max TEXT,
  object_type TEXT,
  layer_name TEXT,
  name TEXT,
  is_tombstone INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS changes (
  id TEXT PRIMARY KEY,
  commit_id TEXT NOT NULL REFERENCES commits(id),
  persistent_id TEXT NOT NULL,
  rhino_guid TEXT,
  change_type TEXT NOT NULL,
  before_version_id TEXT,
  after_version_id TEXT,
  summary TEXT
);

CREATE TABLE IF NOT EXISTS blobs (
  object_hash TEXT PRIMARY KEY,
  path TEXT NOT NULL,
  size_bytes INTEGER NOT NULL,
  created_utc TEXT NOT NULL,
  compression TEXT NOT NULL,
  serializer_version INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS object_lineage (
  child_pid TEXT NOT NULL,
  parent_pid TEXT NOT NULL,
  relationship TEXT NOT NULL,
  command_name TEXT,
  commit_id TEXT NOT NULL REFERENCES commits(id),
  created_utc TEXT NOT NULL,
  UNIQUE (child_pid, parent_pid, relationship)
);
