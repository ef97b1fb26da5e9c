-- Schema of the exam-registration database (schema_version 20); runs on every start, so every statement is idempotent.
CREATE TABLE IF NOT EXISTS schema_metadata (
  id INTEGER NOT NULL,
  schema_version INTEGER NOT NULL,
  app_version TEXT,
  self_registration_enabled INTEGER NOT NULL DEFAULT 0,
  created_at TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS organization (
  id INTEGER NOT NULL,
  name TEXT NOT NULL,
  code TEXT,
  phone TEXT,
  address TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS schools (
  id TEXT NOT NULL,
  name TEXT NOT NULL,
  code TEXT NOT NULL,
  address TEXT,
  is_source_school INTEGER NOT NULL DEFAULT 1,
  is_admission_school INTEGER NOT NULL DEFAULT 0,
  active INTEGER NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS school_classes (
  id TEXT NOT NULL,
  school_id TEXT NOT NULL,
  name TEXT NOT NULL,
  grade TEXT,
  active INTEGER NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS school_student_partitions (
  school_id TEXT NOT NULL,
  students_table TEXT NOT NULL,
  PRIMARY KEY (school_id)
);

CREATE TABLE IF NOT EXISTS users (
  id TEXT NOT NULL,
  username TEXT NOT NULL,
  candidate_number TEXT,
  password_hash TEXT NOT NULL,
  role TEXT NOT NULL,
  admin_level TEXT,
  school_id TEXT,
  class_id TEXT,
  active INTEGER NOT NULL DEFAULT 1,
  must_change_password INTEGER NOT NULL DEFAULT 0,
  totp_enabled INTEGER NOT NULL DEFAULT 0,
  totp_secret_encrypted TEXT,
  totp_recovery_codes TEXT NOT NULL DEFAULT '[]',
  totp_last_used_step INTEGER,
  archived_at TEXT,
  archived_by TEXT,
  display_name TEXT NOT NULL,
  created_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS candidate_profiles (
  id TEXT NOT NULL,
  user_id TEXT NOT NULL,
  name TEXT,
  gender TEXT,
  id_number TEXT,
  phone TEXT,
  email TEXT,
  school TEXT,
  grade TEXT,
  school_id TEXT,
  class_id TEXT,
  province_code TEXT,
  province_name TEXT,
  city_code TEXT,
  city_name TEXT,
  district_code TEXT,
  district_name TEXT,
  address TEXT,
  emergency_contact TEXT,
  emergency_phone TEXT,
  native_place TEXT,
  birth_date TEXT,
  ethnicity TEXT,
  postal_code TEXT,
  guardian_name TEXT,
  guardian_phone TEXT,
  specialty_category TEXT,
  specialty_type TEXT,
  specialty_types TEXT,
  specialty_certificate TEXT,
  policy_eligibility TEXT,
  profile_completed INTEGER NOT NULL DEFAULT 0,
  status TEXT NOT NULL DEFAULT 'pending',
  review_note TEXT,
  reviewed_at TEXT,
  reviewer_id TEXT,
  updated_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS notices (
  id TEXT NOT NULL,
  title TEXT NOT NULL,
  summary TEXT,
  content TEXT,
  category TEXT,
  pinned INTEGER NOT NULL DEFAULT 0,
  status TEXT NOT NULL DEFAULT 'published',
  publish_at TEXT,
  created_at TEXT NOT NULL,
  author TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS exams (
  id TEXT NOT NULL,
  code TEXT NOT NULL,
  name TEXT NOT NULL,
  description TEXT,
  registration_start TEXT,
  registration_end TEXT,
  exam_start TEXT,
  exam_end TEXT,
  admit_download_start TEXT,
  admit_download_end TEXT,
  location TEXT,
  pass_policy TEXT,
  pass_value REAL,
  status TEXT NOT NULL DEFAULT 'draft',
  archived_at TEXT,
  archived_by TEXT,
  created_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS exam_data_partitions (
  exam_id TEXT NOT NULL,
  candidates_table TEXT,
  admissions_table TEXT,
  results_table TEXT,
  centers_table TEXT,
  PRIMARY KEY (exam_id)
);

CREATE TABLE IF NOT EXISTS exam_subjects (
  id TEXT NOT NULL,
  exam_id TEXT NOT NULL,
  name TEXT NOT NULL,
  subject_date TEXT,
  start_time TEXT,
  end_time TEXT,
  fee REAL NOT NULL DEFAULT 0,
  full_score REAL NOT NULL DEFAULT 100,
  pass_score REAL NOT NULL DEFAULT 0,
  pass_rule TEXT,
  pass_value REAL,
  position INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS registrations (
  id TEXT NOT NULL,
  user_id TEXT NOT NULL,
  exam_id TEXT NOT NULL,
  status TEXT NOT NULL DEFAULT 'pending',
  payment_status TEXT NOT NULL DEFAULT 'unpaid',
  paid_at TEXT,
  paid_by TEXT,
  created_at TEXT NOT NULL,
  reviewed_at TEXT,
  review_note TEXT,
  registration_number TEXT,
  number_rule_id TEXT,
  feature_score REAL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS registration_subjects (
  registration_id TEXT NOT NULL,
  subject_id TEXT NOT NULL,
  PRIMARY KEY (registration_id, subject_id)
);

CREATE TABLE IF NOT EXISTS admission_number_rules (
  id TEXT NOT NULL,
  code TEXT NOT NULL,
  name TEXT NOT NULL,
  description TEXT,
  `separator` TEXT NOT NULL DEFAULT '',
  segments_json TEXT NOT NULL DEFAULT '[]',
  example TEXT,
  active INTEGER NOT NULL DEFAULT 1,
  created_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS exam_arrangement_plans (
  id TEXT NOT NULL,
  exam_id TEXT NOT NULL,
  number_rule_id TEXT NOT NULL,
  mixing_scope TEXT NOT NULL,
  random_seed TEXT NOT NULL,
  candidate_count INTEGER NOT NULL DEFAULT 0,
  center_count INTEGER NOT NULL DEFAULT 0,
  subject_assignment_count INTEGER NOT NULL DEFAULT 0,
  subject_combination_count INTEGER NOT NULL DEFAULT 0,
  same_school_center_rate REAL NOT NULL DEFAULT 0,
  warnings_json TEXT NOT NULL DEFAULT '[]',
  generated_by TEXT,
  generated_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS admit_cards (
  registration_id TEXT NOT NULL,
  plan_id TEXT NOT NULL,
  card_number TEXT NOT NULL,
  center_id TEXT,
  test_center TEXT,
  center_code TEXT,
  center_address TEXT,
  generated_at TEXT NOT NULL,
  PRIMARY KEY (registration_id),
  FOREIGN KEY (plan_id) REFERENCES exam_arrangement_plans (id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS admit_card_subjects (
  registration_id TEXT NOT NULL,
  subject_id TEXT NOT NULL,
  room_id TEXT,
  room TEXT,
  room_code TEXT,
  exam_room_code TEXT,
  building TEXT,
  floor TEXT,
  seat TEXT,
  subject_signature TEXT,
  PRIMARY KEY (registration_id, subject_id),
  FOREIGN KEY (registration_id) REFERENCES admit_cards (registration_id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS results (
  id TEXT NOT NULL,
  registration_id TEXT NOT NULL,
  subject_id TEXT NOT NULL,
  score REAL NOT NULL DEFAULT 0,
  grade TEXT,
  published INTEGER NOT NULL DEFAULT 0,
  updated_at TEXT NOT NULL,
  published_at TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS result_statistics (
  result_id TEXT NOT NULL,
  subject_rank INTEGER,
  cohort_size INTEGER NOT NULL DEFAULT 0,
  rank_percent REAL,
  grade TEXT,
  qualified INTEGER,
  pass_score REAL,
  cutoff_rank INTEGER,
  calculated_at TEXT NOT NULL,
  PRIMARY KEY (result_id)
);

CREATE TABLE IF NOT EXISTS registration_result_summaries (
  registration_id TEXT NOT NULL,
  exam_id TEXT NOT NULL,
  published_subject_count INTEGER NOT NULL DEFAULT 0,
  subject_count INTEGER NOT NULL DEFAULT 0,
  complete INTEGER NOT NULL DEFAULT 0,
  total_score REAL,
  full_score REAL,
  score_ratio REAL,
  total_rank INTEGER,
  cohort_size INTEGER NOT NULL DEFAULT 0,
  rank_percent REAL,
  qualified INTEGER,
  cutoff_rank INTEGER,
  calculated_at TEXT NOT NULL,
  PRIMARY KEY (registration_id)
);

CREATE TABLE IF NOT EXISTS test_centers (
  id TEXT NOT NULL,
  school_id TEXT NOT NULL,
  code TEXT NOT NULL,
  name TEXT NOT NULL,
  province_code TEXT,
  province_name TEXT,
  city_code TEXT,
  city_name TEXT,
  district_code TEXT,
  district_name TEXT,
  address TEXT,
  contact TEXT,
  manager_name TEXT,
  manager_phone TEXT,
  emergency_phone TEXT,
  gate_open_time TEXT,
  transport TEXT,
  status TEXT NOT NULL DEFAULT 'active',
  notes TEXT,
  rooms TEXT,
  updated_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS test_rooms (
  id TEXT NOT NULL,
  center_id TEXT NOT NULL,
  code TEXT NOT NULL,
  name TEXT NOT NULL,
  building TEXT,
  floor TEXT,
  capacity INTEGER NOT NULL DEFAULT 0,
  seat_plan TEXT,
  seat_start INTEGER NOT NULL DEFAULT 1,
  seat_end INTEGER NOT NULL DEFAULT 0,
  room_type TEXT NOT NULL DEFAULT 'standard',
  status TEXT NOT NULL DEFAULT 'active',
  notes TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS center_change_requests (
  id TEXT NOT NULL,
  center_id TEXT,
  school_id TEXT NOT NULL,
  request_type TEXT NOT NULL,
  code TEXT NOT NULL,
  name TEXT NOT NULL,
  province_code TEXT,
  province_name TEXT,
  city_code TEXT,
  city_name TEXT,
  district_code TEXT,
  district_name TEXT,
  address TEXT,
  contact TEXT,
  manager_name TEXT,
  manager_phone TEXT,
  emergency_phone TEXT,
  gate_open_time TEXT,
  transport TEXT,
  center_status TEXT,
  notes TEXT,
  status TEXT NOT NULL DEFAULT 'pending',
  review_note TEXT,
  requested_by TEXT,
  created_at TEXT NOT NULL,
  reviewed_at TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS center_change_rooms (
  id TEXT NOT NULL,
  request_id TEXT NOT NULL,
  room_id TEXT,
  code TEXT NOT NULL,
  name TEXT NOT NULL,
  building TEXT,
  floor TEXT,
  capacity INTEGER NOT NULL DEFAULT 0,
  seat_plan TEXT,
  seat_start INTEGER NOT NULL DEFAULT 1,
  seat_end INTEGER NOT NULL DEFAULT 0,
  room_type TEXT NOT NULL DEFAULT 'standard',
  status TEXT NOT NULL DEFAULT 'active',
  notes TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS number_rules (
  id TEXT NOT NULL,
  name TEXT NOT NULL,
  `separator` TEXT NOT NULL DEFAULT '-',
  active INTEGER NOT NULL DEFAULT 0,
  created_by TEXT,
  updated_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS number_rule_segments (
  id TEXT NOT NULL,
  rule_id TEXT NOT NULL,
  position INTEGER NOT NULL DEFAULT 0,
  type TEXT NOT NULL,
  value TEXT,
  width INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS candidate_account_batches (
  id TEXT NOT NULL,
  school_id TEXT NOT NULL,
  requested_by TEXT,
  status TEXT NOT NULL DEFAULT 'pending',
  review_note TEXT,
  created_at TEXT NOT NULL,
  reviewed_at TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS candidate_account_batch_items (
  id TEXT NOT NULL,
  batch_id TEXT NOT NULL,
  class_id TEXT,
  position INTEGER NOT NULL DEFAULT 0,
  candidate_number TEXT,
  initial_password TEXT,
  user_id TEXT,
  created_at TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS workflow_definitions (
  id TEXT NOT NULL,
  business_type TEXT NOT NULL,
  name TEXT NOT NULL,
  active INTEGER NOT NULL DEFAULT 1,
  updated_by TEXT,
  updated_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS workflow_steps (
  id TEXT NOT NULL,
  workflow_id TEXT NOT NULL,
  position INTEGER NOT NULL DEFAULT 0,
  name TEXT NOT NULL,
  admin_level TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS workflow_instances (
  id TEXT NOT NULL,
  workflow_id TEXT NOT NULL,
  business_type TEXT NOT NULL,
  business_id TEXT NOT NULL,
  status TEXT NOT NULL DEFAULT 'pending',
  current_step INTEGER NOT NULL DEFAULT 1,
  assignee_id TEXT,
  created_at TEXT NOT NULL,
  completed_at TEXT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS workflow_actions (
  id TEXT NOT NULL,
  instance_id TEXT NOT NULL,
  actor_id TEXT,
  action TEXT NOT NULL,
  note TEXT,
  from_assignee_id TEXT,
  to_assignee_id TEXT,
  created_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS admission_records (
  id TEXT NOT NULL,
  kind TEXT NOT NULL,
  exam_id TEXT,
  user_id TEXT,
  school_id TEXT,
  status TEXT NOT NULL,
  payload_json TEXT NOT NULL,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS audit_logs (
  id TEXT NOT NULL,
  actor_id TEXT,
  action TEXT NOT NULL,
  detail TEXT,
  created_at TEXT NOT NULL,
  PRIMARY KEY (id)
);
