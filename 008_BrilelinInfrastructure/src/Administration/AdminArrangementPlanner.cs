using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Brilelin.Infrastructure.Administration.AdminJson;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Plans the admit cards of one exam: every approved registration gets a centre, a room and a seat
/// (the same for each of its subjects) and a card number built from an admission-number rule.
/// Candidates are shuffled with a seeded generator, so the same seed over the same data gives the
/// same plan. The mixing scope (class, school, district, city or province) keeps candidates of one
/// group together and prefers centres inside that group's area. Errors are thrown as
/// AdminArrangementException.
/// </summary>
internal static class AdminArrangementPlanner
{
    private static readonly string[] MixingScopes = ["class", "school", "district", "city", "province"];

    private sealed record Seat(AdminCenter Center, AdminCenterRoom Room, string ExamRoomCode, string Number);
    private sealed record Candidate(OperationalRegistration Registration, OperationalProfile? Profile, IReadOnlyList<string> SubjectIds, string Signature);

    public static ArrangementBuildResult Build(
        AdminOperationalSnapshot operational,
        AdminCenterSnapshot centers,
        AdminArrangementSnapshot arrangements,
        AdminAccountBatchSnapshot directory,
        string examId,
        string mixingScope,
        string numberRuleId,
        string seed,
        string generatedAt)
    {
        var exam = operational.Exams.FirstOrDefault(item => item.Id == examId)
            ?? throw new AdminArrangementException(404, "考试不存在");
        // An empty scope falls back to school. Any other value must be one of MixingScopes or the
        // request is rejected.
        var scope = mixingScope.Length == 0 ? "school" : mixingScope;
        if (!MixingScopes.Contains(scope)) throw new AdminArrangementException(400, "不支持的混编范围");
        // With no rule id, the first active rule is taken. When an id is given, that rule must
        // also be active.
        var rule = arrangements.Rules.FirstOrDefault(item => item.Active && (numberRuleId.Length == 0 || item.Id == numberRuleId))
            ?? throw new AdminArrangementException(400, "请选择有效的准考证号规则");
        // Without a seed, four random bytes give an eight-character hex seed. It is returned with
        // the result so the same plan can be rebuilt.
        var randomSeed = seed.Length == 0 ? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)) : seed;
        var warnings = new List<string>();

        // Maps each exam subject id to its position in the exam. ToDictionary throws if two
        // subjects share an id.
        var subjectOrder = exam.Subjects.Select((item, index) => (Id: Text(item["id"]), index)).ToDictionary(item => item.Id, item => item.index, StringComparer.Ordinal);
        var candidates = operational.Registrations
            .Where(item => item.ExamId == exam.Id && item.Status == "approved")
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .Select(item =>
            {
                // Chosen subjects that the exam does not list are dropped and repeats removed. The
                // rest are put in exam order, so one choice of subjects always yields the same
                // signature text.
                var subjects = (item.Data["subjectIds"] as JsonArray ?? [])
                    .Select(node => Text(node)).Where(subjectOrder.ContainsKey).Distinct(StringComparer.Ordinal)
                    .OrderBy(id => subjectOrder[id]).ToArray();
                return new Candidate(item, operational.Profiles.FirstOrDefault(profile => profile.UserId == item.UserId), subjects, string.Join('+', subjects));
            })
            .ToList();
        if (candidates.Count == 0) throw new AdminArrangementException(409, "该考试暂无审核通过的报名，无法编排准考证");
        var withoutSubjects = candidates.Count(item => item.SubjectIds.Count == 0);
        if (withoutSubjects > 0) warnings.Add($"{withoutSubjects} 名考生未选择本场考试科目，仅生成准考证号");
        var withoutProfile = candidates.Count(item => item.Profile is null);
        if (withoutProfile > 0) warnings.Add($"{withoutProfile} 名考生缺少考生资料，按未分组编排");

        // Seeded Fisher-Yates shuffle, then groups in key order; inside a group the subject
        // combinations take turns so neighbouring seats rarely share the same combination.
        var random = new Random(BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"{exam.Id}:{randomSeed}")), 0));
        // Counting down and drawing the swap from 0 to index inclusive gives every order an equal
        // chance for a given seed.
        for (var index = candidates.Count - 1; index > 0; index--)
        {
            var swap = random.Next(index + 1);
            (candidates[index], candidates[swap]) = (candidates[swap], candidates[index]);
        }
        // Inside a group, the nth member of each signature gets turn n. The stable sort keeps
        // signatures in first-seen order within a turn, so A, A, B becomes A, B, A.
        var ordered = candidates
            .GroupBy(item => GroupKey(item.Profile, scope))
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .SelectMany(group => group
                .GroupBy(item => item.Signature)
                .SelectMany(signature => signature.Select((item, turn) => (item, turn)))
                .OrderBy(item => item.turn)
                .Select(item => item.item))
            .ToArray();

        // Centres go in code order and their rooms in room code order. Spare, inactive and
        // zero-capacity rooms take no candidates.
        var activeCenters = centers.Centers.Where(item => item.Status == "active").OrderBy(item => item.Code, StringComparer.Ordinal).ToArray();
        var rooms = activeCenters
            .SelectMany(center => centers.Rooms
                .Where(room => room.CenterId == center.Id && room.Status == "active" && room.RoomType != "spare" && room.Capacity > 0)
                .OrderBy(room => room.Code, StringComparer.Ordinal)
                .Select(room => (Center: center, Room: room)))
            .ToArray();
        var capacity = rooms.Sum(item => item.Room.Capacity);
        // This check guarantees that the First call below always finds a room with a free seat.
        if (capacity < ordered.Length) throw new AdminArrangementException(409, $"可用考场座位 {capacity} 个，少于待编排考生 {ordered.Length} 人，请先补充考点考场");

        // Each room keeps the order above for its exam room code, and hands out its seats in turn.
        var examRoomCodes = rooms.Select((item, index) => (item.Room.Id, Code: (index + 1).ToString(CultureInfo.InvariantCulture))).ToDictionary(item => item.Id, item => item.Code, StringComparer.Ordinal);
        var used = rooms.ToDictionary(item => item.Room.Id, _ => 0, StringComparer.Ordinal);
        var sequences = new Dictionary<string, int>(StringComparer.Ordinal);
        var cards = new List<ArrangementCard>();
        var sameSchool = 0;
        foreach (var candidate in ordered)
        {
            // True sorts before false and the sort is stable. A candidate therefore takes the
            // first non-full preferred room, or else the first non-full room in code order, so
            // rooms fill one at a time.
            var (center, room) = rooms
                .Where(item => used[item.Room.Id] < item.Room.Capacity)
                .OrderByDescending(item => Preferred(item.Center, candidate.Profile, scope))
                .First();
            // A SeatStart of zero or less counts from 1. With SeatStart 101, the third candidate
            // placed in a room gets seat 103.
            var seatNumber = (room.SeatStart > 0 ? room.SeatStart : 1) + used[room.Id]++;
            var seat = seatNumber.ToString(CultureInfo.InvariantCulture);
            // The sequence runs per district code across all centres in that district, starting at
            // 1.
            var sequence = sequences[center.DistrictCode] = sequences.GetValueOrDefault(center.DistrictCode) + 1;
            if (candidate.Profile is not null && candidate.Profile.SchoolId == center.SchoolId) sameSchool++;
            var number = CardNumber(rule, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["district_code"] = center.DistrictCode,
                ["city_code"] = center.CityCode,
                ["province_code"] = center.ProvinceCode,
                ["center_code"] = center.Code,
                ["exam_room_code"] = examRoomCodes[room.Id],
                ["room_code"] = room.Code,
                ["seat"] = seat,
                ["sequence"] = sequence.ToString(CultureInfo.InvariantCulture),
                ["center_school_code"] = directory.Schools.FirstOrDefault(item => item.Id == center.SchoolId)?.Code ?? "",
                ["candidate_school_code"] = directory.Schools.FirstOrDefault(item => item.Id == candidate.Profile?.SchoolId)?.Code ?? "",
                ["exam_code"] = Text(exam.Data["code"])
            });
            // A candidate without subjects gets a card with no assignments.
            var assignments = candidate.SubjectIds.Select(subjectId => new ArrangementAssignment(
                candidate.Registration.Id, subjectId, center.Id, center.Name, room.Id, room.Name, room.Code, room.Building, room.Floor,
                examRoomCodes[room.Id], seat, candidate.Signature)).ToArray();
            cards.Add(new ArrangementCard(candidate.Registration.Id, number, center.Id, center.Name, center.Code, center.Address, generatedAt, assignments));
        }
        // This counts repeated numbers, not cards: three cards sharing one number add 1.
        // Duplicates only add a warning, and the plan is still returned.
        var duplicates = cards.GroupBy(item => item.Number, StringComparer.Ordinal).Count(group => group.Count() > 1);
        if (duplicates > 0) warnings.Add($"{duplicates} 个准考证号重复，请检查号码规则与考点编码");

        var usedCenterIds = cards.Select(item => item.CenterId).ToHashSet(StringComparer.Ordinal);
        // cards.Count is at least 1 here because an empty candidate list throws earlier. The share
        // is rounded to one decimal, so 7 of 30 gives 23.3.
        var summary = new ArrangementSummary(
            cards.Count,
            usedCenterIds.Count,
            cards.Sum(item => item.Assignments.Count),
            candidates.Select(item => item.Signature).Distinct(StringComparer.Ordinal).Count(),
            sameSchool,
            Math.Round(sameSchool * 100d / cards.Count, 1, MidpointRounding.AwayFromZero),
            centers.Rooms.Count(item => usedCenterIds.Contains(item.CenterId) && item.Status == "active" && item.RoomType == "spare"));
        // The seed returned is the one actually used, including a generated one.
        return new ArrangementBuildResult(exam, rule, scope, randomSeed, warnings, summary, cards);
    }

    /// <summary>
    /// Candidates without a profile share the key "~", which sorts after keys made of ASCII letters
    /// and digits. The class key includes the school so that equal class ids in different schools
    /// stay apart. Province is the fallback for any other scope.
    /// </summary>
    private static string GroupKey(OperationalProfile? profile, string scope) => profile is null ? "~" : scope switch
    {
        "class" => $"{profile.SchoolId}/{profile.ClassId}",
        "school" => profile.SchoolId ?? "",
        "district" => Text(profile.Data["districtCode"]),
        "city" => Text(profile.Data["cityCode"]),
        _ => Text(profile.Data["provinceCode"])
    };

    /// <summary>Centres inside the candidate's area come first; the others follow in code order.</summary>
    private static bool Preferred(AdminCenter center, OperationalProfile? profile, string scope) => profile is not null && scope switch
    {
        "class" or "school" => center.SchoolId == profile.SchoolId,
        "district" => center.DistrictCode == Text(profile.Data["districtCode"]),
        "city" => center.CityCode == Text(profile.Data["cityCode"]),
        _ => center.ProvinceCode == Text(profile.Data["provinceCode"])
    };

    /// <summary>
    /// Joins the rule's segments with its separator. A segment with a width is padded on the left
    /// with zeros (or cut to its last characters); one without a width is used as it is.
    /// </summary>
    private static string CardNumber(AdmissionNumberRule rule, IReadOnlyDictionary<string, string> values) =>
        string.Join(rule.Separator ?? "", rule.Segments.Select(segment =>
        {
            // A source missing from values gives "". With width 4, "7" becomes "0007" and "12345"
            // becomes "2345".
            var value = values.GetValueOrDefault(segment.Source) ?? "";
            if (segment.Width is not { } width || width <= 0) return value;
            return value.Length >= width ? value[^width..] : value.PadLeft(width, '0');
        }));
}
