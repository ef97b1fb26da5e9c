#!/usr/bin/env python3
"""Writes demo-seed-operations.json.gz beside this script: the made-up demo data that
`database seed` imports (10 schools, 1200 candidates with 9 results each, a few admission records).
Every value is invented; the output is the same on each run. Every demo account's password is
12345678. Usage: python3 demo-seed-operations.py"""
import gzip, hashlib, json, os, random

SCHEMA_VERSION = 20
NOW = "2026-03-01T08:00:00.000Z"
PASSWORD_SALT = "0f1e2d3c4b5a69788796a5b4c3d2e1f0"
PASSWORD_HASH = PASSWORD_SALT + ":" + hashlib.pbkdf2_hmac("sha256", b"12345678", PASSWORD_SALT.encode(), 120000, 32).hex()
rng = random.Random(20260301)
operations = []


def insert(table, columns, rows, batch=100):
    for start in range(0, len(rows), batch):
        chunk = rows[start:start + batch]
        marks = ", ".join("(" + ", ".join("?" * len(columns)) + ")" for _ in chunk)
        operations.append({"sql": f"INSERT INTO {table} ({', '.join(columns)}) VALUES {marks}",
                           "params": [value for row in chunk for value in row]})


# Base state, as `database init` writes it (the seed clears every table but schema_metadata).
insert("organization", ["id", "name", "code", "phone", "address"], [[1, "衡准考试服务中心（演示）", "HZ-EXAM", "0571-80000000", "杭州市西湖区文三路 100 号"]])
insert("number_rules", ["id", "name", "`separator`", "active", "created_by", "updated_at"], [["rule_default", "年度学校性别流水号", "-", 1, "usr_admin", NOW]])
insert("number_rule_segments", ["id", "rule_id", "position", "type", "value", "width"],
       [["segment_year", "rule_default", 1, "year", "", 4], ["segment_school", "rule_default", 2, "school_code", "", 0],
        ["segment_gender", "rule_default", 3, "gender", "", 0], ["segment_sequence", "rule_default", 4, "sequence", "", 4]])
admission_rules = [
    ("admit_rule_district_room_seat", "district_room_seat", "县区编号 + 考场号 + 座位号", "适合县区统一组织，号码直接反映县区、考试考场与座位。", "32070603108", [("district_code", "县区编号", 6), ("exam_room_code", "考场号", 3), ("seat", "座位号", 2)]),
    ("admit_rule_district_room_sequence", "district_room_sequence", "县区号 + 考场号 + 流水号", "以县区为流水边界，适合不希望座位号直接出现在号码中的场景。", "3207060310028", [("district_code", "县区号", 6), ("exam_room_code", "考场号", 3), ("sequence", "流水号", 4)]),
    ("admit_rule_center_school_room_seat", "center_school_room_seat", "考点学校代码 + 考场号 + 座位号", "号码前缀取考点所属学校代码，便于考点现场快速识别。", "HZ0303108", [("center_school_code", "考点学校代码", None), ("exam_room_code", "考场号", 3), ("seat", "座位号", 2)]),
    ("admit_rule_candidate_school_room_seat", "candidate_school_room_seat", "考生学校代码 + 考场号 + 座位号", "号码前缀保留考生学籍学校代码，适合按生源学校归档。", "HZ0103108", [("candidate_school_code", "考生学校代码", None), ("exam_room_code", "考场号", 3), ("seat", "座位号", 2)]),
]
insert("admission_number_rules", ["id", "code", "name", "description", "`separator`", "segments_json", "example", "active", "created_at"],
       [[i, c, n, d, "", json.dumps([{"source": s, "label": l, **({"width": w} if w else {})} for s, l, w in segs], ensure_ascii=False), e, 1, NOW]
        for i, c, n, d, e, segs in admission_rules])
workflows = [
    ("workflow_profile", "profile_change", "考生信息修改审批", [("学校学籍复核", "school"), ("考试中心终审", "super")]),
    ("workflow_registration", "registration_review", "考试报名审核", [("学校报名初审", "school"), ("考试中心终审", "super")]),
    ("workflow_center", "center_change", "考点考场变更审批", [("考试中心考务终审", "super")]),
    ("workflow_account_batch", "candidate_account_batch", "批量报名号申领审批", [("考试中心账号终审", "super")]),
    ("workflow_score_appeal", "score_appeal", "考生成绩复议", [("班级情况核验", "class"), ("学校成绩复核", "school"), ("考试中心终审", "super")]),
]
insert("workflow_definitions", ["id", "business_type", "name", "active", "updated_by", "updated_at"], [[i, t, n, 1, "usr_admin", NOW] for i, t, n, _ in workflows])
insert("workflow_steps", ["id", "workflow_id", "position", "name", "admin_level"],
       [[f"{i}_step_{p}", i, p, n, level] for i, _, _, steps in workflows for p, (n, level) in enumerate(steps, 1)])

# Schools (Hangzhou districts), four classes each, 30 candidates a class.
districts = [("330102", "上城区"), ("330105", "拱墅区"), ("330106", "西湖区"), ("330108", "滨江区"), ("330109", "萧山区")]
schools = []
for n in range(1, 11):
    code, name = districts[(n - 1) % 5]
    schools.append({"id": f"school_hz{n}", "code": f"HZ{n:02d}", "name": f"杭州市第{n}初级中学（演示）", "district": (code, name), "admission": n in (1, 3)})
insert("schools", ["id", "name", "code", "address", "is_source_school", "is_admission_school", "active"],
       [[s["id"], s["name"], s["code"], f"杭州市{s['district'][1]}学院路 {i * 10} 号", 1, 1 if s["admission"] else 0, 1] for i, s in enumerate(schools, 1)])
classes = [{"id": f"class_hz{i}_{c}", "school": s, "name": f"九年级（{c}）班"} for i, s in enumerate(schools, 1) for c in range(1, 5)]
insert("school_classes", ["id", "school_id", "name", "grade", "active"], [[c["id"], c["school"]["id"], c["name"], "九年级", 1] for c in classes])

user_columns = ["id", "username", "candidate_number", "password_hash", "role", "admin_level", "school_id", "class_id", "active",
                "must_change_password", "totp_enabled", "totp_recovery_codes", "display_name", "created_at"]
users = [["usr_admin", "admin", None, PASSWORD_HASH, "admin", "super", None, None, 1, 0, 0, "[]", "系统管理员", NOW]]
users += [[f"usr_school_{s['id'][7:]}", f"{s['code'].lower()}admin", None, PASSWORD_HASH, "admin", "school", s["id"], None, 1, 0, 0, "[]", s["name"] + "管理员", NOW] for s in schools]
users += [[f"usr_class_{c['id'][6:]}", f"{c['school']['code'].lower()}c{c['id'][-1]}", None, PASSWORD_HASH, "admin", "class", c["school"]["id"], c["id"], 1, 0, 0, "[]", c["name"] + "班主任", NOW] for c in classes]
users += [[f"usr_admission_{s['id'][7:]}", f"zs{s['code'].lower()}", None, PASSWORD_HASH, "admission_school", None, s["id"], None, 1, 0, 0, "[]", s["name"] + "招生办", NOW] for s in schools if s["admission"]]

surnames = "王李张刘陈杨黄赵吴周徐孙马朱胡郭何高林罗"
given = ["子涵", "浩然", "梓萱", "宇轩", "欣怡", "俊杰", "诗涵", "博文", "雨桐", "思远", "佳琪", "明轩", "若曦", "天佑", "嘉怡", "晨阳"]
subjects = [("语文", 120), ("数学", 120), ("英语", 120), ("物理", 100), ("化学", 100), ("生物", 100), ("历史", 100), ("地理", 100), ("道德与法治", 100)]
exam_id = "exam_demo_2026"
subject_ids = [f"{exam_id}_subject_{i}" for i in range(1, 10)]
profiles, registrations, registration_subjects, results = [], [], [], []
sequence = {}
for number in range(1, 1201):
    c = classes[(number - 1) // 30]
    school = c["school"]
    gender = "男" if number % 2 else "女"
    key = (school["code"], gender)
    sequence[key] = sequence.get(key, 0) + 1
    candidate_number = f"2026-{school['code']}-{'M' if gender == '男' else 'F'}-{sequence[key]:04d}"
    user_id = f"usr_bulk_{number:04d}"
    name = surnames[number % len(surnames)] + given[(number * 7) % len(given)]
    district_code, district_name = school["district"]
    birth = f"2011{1 + number % 12:02d}{1 + number % 28:02d}"
    users.append([user_id, candidate_number, candidate_number, PASSWORD_HASH, "candidate", None, school["id"], c["id"], 1, 0, 0, "[]", name, NOW])
    profiles.append([f"profile_{number:04d}", user_id, name, gender, f"{district_code}{birth}{number:04d}", f"138{number:08d}",
                     f"student{number:04d}@example.com", school["name"], "九年级", school["id"], c["id"], "330000", "浙江省", "330100", "杭州市",
                     district_code, district_name, f"{district_name}示范路 {number} 号", "家长", f"139{number:08d}", "浙江杭州", birth[:4] + "-" + birth[4:6] + "-" + birth[6:],
                     "汉族", "310000", "家长", f"139{number:08d}", 1, "approved", NOW])
    registration_id = f"registration_{number:04d}"
    registrations.append([registration_id, user_id, exam_id, "approved", "paid", NOW, "usr_admin", NOW, NOW, "", f"ZK2026-{number:04d}", "rule_default", 0])
    ability = rng.gauss(0.72, 0.12)
    for index, (subject_id, (_, full)) in enumerate(zip(subject_ids, subjects)):
        registration_subjects.append([registration_id, subject_id])
        score = max(0.0, min(float(full), round(full * (ability + rng.gauss(0, 0.08)) * 2) / 2))
        results.append([f"result_{number:04d}_{index + 1}", registration_id, subject_id, score, "", 1, NOW, NOW])

insert("users", user_columns, users)
insert("candidate_profiles", ["id", "user_id", "name", "gender", "id_number", "phone", "email", "school", "grade", "school_id", "class_id",
                              "province_code", "province_name", "city_code", "city_name", "district_code", "district_name", "address",
                              "emergency_contact", "emergency_phone", "native_place", "birth_date", "ethnicity", "postal_code",
                              "guardian_name", "guardian_phone", "profile_completed", "status", "updated_at"], profiles)
exam_columns = ["id", "code", "name", "description", "registration_start", "registration_end", "exam_start", "exam_end",
                "admit_download_start", "admit_download_end", "location", "pass_policy", "pass_value", "status", "created_at"]
insert("exams", exam_columns, [
    [exam_id, "ZK2026", "2026年初中学业水平考试（演示）", "演示数据：九门科目，1200 名考生。", "2026-03-01T00:00:00.000Z", "2026-04-30T23:59:59.000Z",
     "2026-06-16T08:00:00.000Z", "2026-06-18T17:00:00.000Z", "2026-06-01T00:00:00.000Z", "2026-06-18T17:00:00.000Z", "杭州市各考点", "rank_percent", 60, "published", NOW],
    ["exam_demo_2027", "ZK2027", "2027年初中学业水平模拟考试（演示）", "演示数据：报名进行中。", "2026-12-01T00:00:00.000Z", "2027-03-31T23:59:59.000Z",
     "2027-05-20T08:00:00.000Z", "2027-05-20T17:00:00.000Z", "2027-05-01T00:00:00.000Z", "2027-05-20T17:00:00.000Z", "杭州市各考点", "rank_percent", 60, "published", NOW]])
subject_columns = ["id", "exam_id", "name", "subject_date", "start_time", "end_time", "fee", "full_score", "pass_score", "pass_rule", "pass_value", "position"]
insert("exam_subjects", subject_columns,
       [[sid, exam_id, name, f"2026-06-{16 + i // 3}", ["08:30", "13:30", "15:30"][i % 3], ["10:30", "15:00", "17:00"][i % 3], 20, full, full * 0.6, "fixed_score", full * 0.6, i + 1]
        for i, (sid, (name, full)) in enumerate(zip(subject_ids, subjects))] +
       [[f"exam_demo_2027_subject_{i + 1}", "exam_demo_2027", name, "2027-05-20", ["08:30", "13:30", "15:30"][i], ["10:30", "15:00", "17:00"][i], 20, 120, 72, "fixed_score", 72, i + 1]
        for i, name in enumerate(["语文", "数学", "英语"])])
insert("registrations", ["id", "user_id", "exam_id", "status", "payment_status", "paid_at", "paid_by", "created_at", "reviewed_at", "review_note",
                         "registration_number", "number_rule_id", "feature_score"], registrations)
insert("registration_subjects", ["registration_id", "subject_id"], registration_subjects, batch=400)
insert("results", ["id", "registration_id", "subject_id", "score", "grade", "published", "updated_at", "published_at"], results, batch=200)

# Admission: the first-round setting, the plans of the two admission schools, 20 first-round preferences.
record_columns = ["id", "kind", "exam_id", "user_id", "school_id", "status", "payload_json", "created_at", "updated_at"]
records = [["admission_setting_exam_demo_2026", "setting", exam_id, None, None, "filling",
            json.dumps({"enabled": True, "round": 1, "preferenceStart": "2026-07-01T00:00:00.000Z", "preferenceEnd": "2030-12-31T23:59:59.000Z", "maxSubmissions": 3, "autoPublish": True}), NOW, NOW]]
records += [[f"admission_plan_{exam_id}_{s['id']}", "plan", exam_id, None, s["id"], "approved",
             json.dumps({"categories": [{"code": "general", "name": "统招", "quota": 60}], "reviewedAt": NOW}, ensure_ascii=False), NOW, NOW] for s in schools if s["admission"]]
records += [[f"admission_preference_{exam_id}_usr_bulk_{n:04d}_1", "preference", exam_id, f"usr_bulk_{n:04d}", None, "submitted",
             json.dumps({"round": 1, "choices": [{"schoolId": "school_hz1", "categoryCode": "general", "preferenceType": "general"},
                                                  {"schoolId": "school_hz3", "categoryCode": "general", "preferenceType": "general"}],
                         "submittedAt": NOW, "submissionCount": 1}), NOW, NOW] for n in range(1, 21)]
insert("admission_records", record_columns, records)

payload = {
    "version": 1,
    "schemaVersion": SCHEMA_VERSION,
    "generatedAt": NOW,
    "summary": {"schools": len(schools), "users": len(users), "candidates": len(profiles), "registrations": len(registrations),
                "results": len(results), "admissionRecords": len(records), "firstRoundPreferences": 20, "operations": len(operations)},
    "operations": operations,
}
target = os.path.join(os.path.dirname(os.path.abspath(__file__)), "demo-seed-operations.json.gz")
with open(target, "wb") as raw, gzip.GzipFile(fileobj=raw, mode="wb", mtime=0) as out:
    out.write(json.dumps(payload, ensure_ascii=False, separators=(",", ":")).encode())
print(target, payload["summary"])
