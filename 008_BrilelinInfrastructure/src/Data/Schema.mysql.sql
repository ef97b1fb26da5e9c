-- Schema of the exam-registration database (schema_version 20); runs on every start, so every statement is idempotent.
CREATE TABLE IF NOT EXISTS schema_metadata (
  id INT NOT NULL,
  schema_version INT NOT NULL,
  app_version VARCHAR(255),
  self_registration_enabled TINYINT(1) NOT NULL DEFAULT 0,
  created_at VARCHAR(40),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS organization (
  id INT NOT NULL,
  name VARCHAR(255) NOT NULL,
  code VARCHAR(255),
  phone VARCHAR(255),
  address VARCHAR(255),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS schools (
  id VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  code VARCHAR(255) NOT NULL,
  address VARCHAR(255),
  is_source_school TINYINT(1) NOT NULL DEFAULT 1,
  is_admission_school TINYINT(1) NOT NULL DEFAULT 0,
  active TINYINT(1) NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS school_classes (
  id VARCHAR(191) NOT NULL,
  school_id VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  grade VARCHAR(255),
  active TINYINT(1) NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS school_student_partitions (
  school_id VARCHAR(191) NOT NULL,
  students_table VARCHAR(191) NOT NULL,
  PRIMARY KEY (school_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS users (
  id VARCHAR(191) NOT NULL,
  username VARCHAR(191) NOT NULL,
  candidate_number VARCHAR(191),
  password_hash VARCHAR(255) NOT NULL,
  role VARCHAR(191) NOT NULL,
  admin_level VARCHAR(191),
  school_id VARCHAR(191),
  class_id VARCHAR(191),
  active TINYINT(1) NOT NULL DEFAULT 1,
  must_change_password TINYINT(1) NOT NULL DEFAULT 0,
  totp_enabled TINYINT(1) NOT NULL DEFAULT 0,
  totp_secret_encrypted TEXT,
  totp_recovery_codes TEXT NOT NULL DEFAULT '[]',
  totp_last_used_step INT,
  archived_at VARCHAR(40),
  archived_by VARCHAR(191),
  display_name VARCHAR(255) NOT NULL,
  created_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS candidate_profiles (
  id VARCHAR(191) NOT NULL,
  user_id VARCHAR(191) NOT NULL,
  name VARCHAR(255),
  gender VARCHAR(255),
  id_number VARCHAR(255),
  phone VARCHAR(255),
  email VARCHAR(255),
  school VARCHAR(255),
  grade VARCHAR(255),
  school_id VARCHAR(191),
  class_id VARCHAR(191),
  province_code VARCHAR(255),
  province_name VARCHAR(255),
  city_code VARCHAR(255),
  city_name VARCHAR(255),
  district_code VARCHAR(255),
  district_name VARCHAR(255),
  address TEXT,
  emergency_contact VARCHAR(255),
  emergency_phone VARCHAR(255),
  native_place VARCHAR(255),
  birth_date VARCHAR(255),
  ethnicity VARCHAR(255),
  postal_code VARCHAR(255),
  guardian_name VARCHAR(255),
  guardian_phone VARCHAR(255),
  specialty_category VARCHAR(255),
  specialty_type VARCHAR(255),
  specialty_types TEXT,
  specialty_certificate TEXT,
  policy_eligibility TEXT,
  profile_completed TINYINT(1) NOT NULL DEFAULT 0,
  status VARCHAR(191) NOT NULL DEFAULT 'pending',
  review_note TEXT,
  reviewed_at VARCHAR(40),
  reviewer_id VARCHAR(191),
  updated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS notices (
  id VARCHAR(191) NOT NULL,
  title VARCHAR(255) NOT NULL,
  summary TEXT,
  content LONGTEXT,
  category VARCHAR(255),
  pinned TINYINT(1) NOT NULL DEFAULT 0,
  status VARCHAR(191) NOT NULL DEFAULT 'published',
  publish_at VARCHAR(40),
  created_at VARCHAR(40) NOT NULL,
  author VARCHAR(255),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS exams (
  id VARCHAR(191) NOT NULL,
  code VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  description TEXT,
  registration_start VARCHAR(40),
  registration_end VARCHAR(40),
  exam_start VARCHAR(40),
  exam_end VARCHAR(40),
  admit_download_start VARCHAR(40),
  admit_download_end VARCHAR(40),
  location VARCHAR(255),
  pass_policy VARCHAR(255),
  pass_value DOUBLE,
  status VARCHAR(191) NOT NULL DEFAULT 'draft',
  archived_at VARCHAR(40),
  archived_by VARCHAR(191),
  created_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS exam_data_partitions (
  exam_id VARCHAR(191) NOT NULL,
  candidates_table VARCHAR(191),
  admissions_table VARCHAR(191),
  results_table VARCHAR(191),
  centers_table VARCHAR(191),
  PRIMARY KEY (exam_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS exam_subjects (
  id VARCHAR(191) NOT NULL,
  exam_id VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  subject_date VARCHAR(255),
  start_time VARCHAR(255),
  end_time VARCHAR(255),
  fee DOUBLE NOT NULL DEFAULT 0,
  full_score DOUBLE NOT NULL DEFAULT 100,
  pass_score DOUBLE NOT NULL DEFAULT 0,
  pass_rule VARCHAR(255),
  pass_value DOUBLE,
  position INT NOT NULL DEFAULT 0,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS registrations (
  id VARCHAR(191) NOT NULL,
  user_id VARCHAR(191) NOT NULL,
  exam_id VARCHAR(191) NOT NULL,
  status VARCHAR(191) NOT NULL DEFAULT 'pending',
  payment_status VARCHAR(191) NOT NULL DEFAULT 'unpaid',
  paid_at VARCHAR(40),
  paid_by VARCHAR(191),
  created_at VARCHAR(40) NOT NULL,
  reviewed_at VARCHAR(40),
  review_note TEXT,
  registration_number VARCHAR(191),
  number_rule_id VARCHAR(191),
  feature_score DOUBLE,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS registration_subjects (
  registration_id VARCHAR(191) NOT NULL,
  subject_id VARCHAR(191) NOT NULL,
  PRIMARY KEY (registration_id, subject_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS admission_number_rules (
  id VARCHAR(191) NOT NULL,
  code VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  description TEXT,
  `separator` VARCHAR(255) NOT NULL DEFAULT '',
  segments_json TEXT NOT NULL DEFAULT '[]',
  example VARCHAR(255),
  active TINYINT(1) NOT NULL DEFAULT 1,
  created_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS exam_arrangement_plans (
  id VARCHAR(191) NOT NULL,
  exam_id VARCHAR(191) NOT NULL,
  number_rule_id VARCHAR(191) NOT NULL,
  mixing_scope VARCHAR(191) NOT NULL,
  random_seed VARCHAR(255) NOT NULL,
  candidate_count INT NOT NULL DEFAULT 0,
  center_count INT NOT NULL DEFAULT 0,
  subject_assignment_count INT NOT NULL DEFAULT 0,
  subject_combination_count INT NOT NULL DEFAULT 0,
  same_school_center_rate DOUBLE NOT NULL DEFAULT 0,
  warnings_json TEXT NOT NULL DEFAULT '[]',
  generated_by VARCHAR(191),
  generated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS admit_cards (
  registration_id VARCHAR(191) NOT NULL,
  plan_id VARCHAR(191) NOT NULL,
  card_number VARCHAR(191) NOT NULL,
  center_id VARCHAR(191),
  test_center VARCHAR(255),
  center_code VARCHAR(255),
  center_address TEXT,
  generated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (registration_id),
  FOREIGN KEY (plan_id) REFERENCES exam_arrangement_plans (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS admit_card_subjects (
  registration_id VARCHAR(191) NOT NULL,
  subject_id VARCHAR(191) NOT NULL,
  room_id VARCHAR(191),
  room VARCHAR(255),
  room_code VARCHAR(255),
  exam_room_code VARCHAR(255),
  building VARCHAR(255),
  floor VARCHAR(255),
  seat VARCHAR(255),
  subject_signature TEXT,
  PRIMARY KEY (registration_id, subject_id),
  FOREIGN KEY (registration_id) REFERENCES admit_cards (registration_id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS results (
  id VARCHAR(191) NOT NULL,
  registration_id VARCHAR(191) NOT NULL,
  subject_id VARCHAR(191) NOT NULL,
  score DOUBLE NOT NULL DEFAULT 0,
  grade VARCHAR(255),
  published TINYINT(1) NOT NULL DEFAULT 0,
  updated_at VARCHAR(40) NOT NULL,
  published_at VARCHAR(40),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS result_statistics (
  result_id VARCHAR(191) NOT NULL,
  subject_rank INT,
  cohort_size INT NOT NULL DEFAULT 0,
  rank_percent DOUBLE,
  grade VARCHAR(255),
  qualified TINYINT(1),
  pass_score DOUBLE,
  cutoff_rank INT,
  calculated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (result_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS registration_result_summaries (
  registration_id VARCHAR(191) NOT NULL,
  exam_id VARCHAR(191) NOT NULL,
  published_subject_count INT NOT NULL DEFAULT 0,
  subject_count INT NOT NULL DEFAULT 0,
  complete TINYINT(1) NOT NULL DEFAULT 0,
  total_score DOUBLE,
  full_score DOUBLE,
  score_ratio DOUBLE,
  total_rank INT,
  cohort_size INT NOT NULL DEFAULT 0,
  rank_percent DOUBLE,
  qualified TINYINT(1),
  cutoff_rank INT,
  calculated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (registration_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS test_centers (
  id VARCHAR(191) NOT NULL,
  school_id VARCHAR(191) NOT NULL,
  code VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  province_code VARCHAR(255),
  province_name VARCHAR(255),
  city_code VARCHAR(255),
  city_name VARCHAR(255),
  district_code VARCHAR(255),
  district_name VARCHAR(255),
  address TEXT,
  contact VARCHAR(255),
  manager_name VARCHAR(255),
  manager_phone VARCHAR(255),
  emergency_phone VARCHAR(255),
  gate_open_time VARCHAR(255),
  transport TEXT,
  status VARCHAR(191) NOT NULL DEFAULT 'active',
  notes TEXT,
  rooms TEXT,
  updated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS test_rooms (
  id VARCHAR(191) NOT NULL,
  center_id VARCHAR(191) NOT NULL,
  code VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  building VARCHAR(255),
  floor VARCHAR(255),
  capacity INT NOT NULL DEFAULT 0,
  seat_plan VARCHAR(255),
  seat_start INT NOT NULL DEFAULT 1,
  seat_end INT NOT NULL DEFAULT 0,
  room_type VARCHAR(191) NOT NULL DEFAULT 'standard',
  status VARCHAR(191) NOT NULL DEFAULT 'active',
  notes TEXT,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS center_change_requests (
  id VARCHAR(191) NOT NULL,
  center_id VARCHAR(191),
  school_id VARCHAR(191) NOT NULL,
  request_type VARCHAR(191) NOT NULL,
  code VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  province_code VARCHAR(255),
  province_name VARCHAR(255),
  city_code VARCHAR(255),
  city_name VARCHAR(255),
  district_code VARCHAR(255),
  district_name VARCHAR(255),
  address TEXT,
  contact VARCHAR(255),
  manager_name VARCHAR(255),
  manager_phone VARCHAR(255),
  emergency_phone VARCHAR(255),
  gate_open_time VARCHAR(255),
  transport TEXT,
  center_status VARCHAR(191),
  notes TEXT,
  status VARCHAR(191) NOT NULL DEFAULT 'pending',
  review_note TEXT,
  requested_by VARCHAR(191),
  created_at VARCHAR(40) NOT NULL,
  reviewed_at VARCHAR(40),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS center_change_rooms (
  id VARCHAR(191) NOT NULL,
  request_id VARCHAR(191) NOT NULL,
  room_id VARCHAR(191),
  code VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  building VARCHAR(255),
  floor VARCHAR(255),
  capacity INT NOT NULL DEFAULT 0,
  seat_plan VARCHAR(255),
  seat_start INT NOT NULL DEFAULT 1,
  seat_end INT NOT NULL DEFAULT 0,
  room_type VARCHAR(191) NOT NULL DEFAULT 'standard',
  status VARCHAR(191) NOT NULL DEFAULT 'active',
  notes TEXT,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS number_rules (
  id VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  `separator` VARCHAR(255) NOT NULL DEFAULT '-',
  active TINYINT(1) NOT NULL DEFAULT 0,
  created_by VARCHAR(191),
  updated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS number_rule_segments (
  id VARCHAR(191) NOT NULL,
  rule_id VARCHAR(191) NOT NULL,
  position INT NOT NULL DEFAULT 0,
  type VARCHAR(191) NOT NULL,
  value VARCHAR(255),
  width INT NOT NULL DEFAULT 0,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS candidate_account_batches (
  id VARCHAR(191) NOT NULL,
  school_id VARCHAR(191) NOT NULL,
  requested_by VARCHAR(191),
  status VARCHAR(191) NOT NULL DEFAULT 'pending',
  review_note TEXT,
  created_at VARCHAR(40) NOT NULL,
  reviewed_at VARCHAR(40),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS candidate_account_batch_items (
  id VARCHAR(191) NOT NULL,
  batch_id VARCHAR(191) NOT NULL,
  class_id VARCHAR(191),
  position INT NOT NULL DEFAULT 0,
  candidate_number VARCHAR(191),
  initial_password VARCHAR(255),
  user_id VARCHAR(191),
  created_at VARCHAR(40),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS workflow_definitions (
  id VARCHAR(191) NOT NULL,
  business_type VARCHAR(191) NOT NULL,
  name VARCHAR(255) NOT NULL,
  active TINYINT(1) NOT NULL DEFAULT 1,
  updated_by VARCHAR(191),
  updated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS workflow_steps (
  id VARCHAR(191) NOT NULL,
  workflow_id VARCHAR(191) NOT NULL,
  position INT NOT NULL DEFAULT 0,
  name VARCHAR(255) NOT NULL,
  admin_level VARCHAR(191) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS workflow_instances (
  id VARCHAR(191) NOT NULL,
  workflow_id VARCHAR(191) NOT NULL,
  business_type VARCHAR(191) NOT NULL,
  business_id VARCHAR(191) NOT NULL,
  status VARCHAR(191) NOT NULL DEFAULT 'pending',
  current_step INT NOT NULL DEFAULT 1,
  assignee_id VARCHAR(191),
  created_at VARCHAR(40) NOT NULL,
  completed_at VARCHAR(40),
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS workflow_actions (
  id VARCHAR(191) NOT NULL,
  instance_id VARCHAR(191) NOT NULL,
  actor_id VARCHAR(191),
  action VARCHAR(191) NOT NULL,
  note TEXT,
  from_assignee_id VARCHAR(191),
  to_assignee_id VARCHAR(191),
  created_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS admission_records (
  id VARCHAR(191) NOT NULL,
  kind VARCHAR(191) NOT NULL,
  exam_id VARCHAR(191),
  user_id VARCHAR(191),
  school_id VARCHAR(191),
  status VARCHAR(191) NOT NULL,
  payload_json LONGTEXT NOT NULL,
  created_at VARCHAR(40) NOT NULL,
  updated_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
-- BRILELIN-STATEMENT
CREATE TABLE IF NOT EXISTS audit_logs (
  id VARCHAR(191) NOT NULL,
  actor_id VARCHAR(191),
  action VARCHAR(255) NOT NULL,
  detail TEXT,
  created_at VARCHAR(40) NOT NULL,
  PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
