/*
 * Computes admission placements for an exam round by matching submitted candidate preferences
 * against school plan categories, then numbers placement notices and builds a public admission
 * list. BuildPlacements collects the plans that qualify and counts seats already held. It then
 * works through a queue of candidates in score order, each trying its choices in turn; each quota
 * bucket keeps its best proposals up to capacity and sends the weakest back to the queue.
 * AssignNoticeNumbers continues each school and exam's stored serial, and PublicAdmissionRows
 * turns one round's finalized placements into sorted rows with masked fields.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Candidate;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    private static List<CandidateAdmissionRecord> BuildPlacements(AdmissionData data, CandidateAdmissionRecord setting)
    {
        // Round defaults to 1; only preferences of this round enter matching.
        var round = Integer(setting.Payload["round"], 1);
        HashSet<string>? supplementarySchools = null;
        // An empty set of notified schools is reset to null, so the plan filter below falls back
        // to approved plans.
        if (setting.Status == "supplementary")
        {
            supplementarySchools = Records(data, "notification", setting.ExamId)
                .Where(item => item.Status == "pushed").Select(item => item.SchoolId).OfType<string>().ToHashSet(StringComparer.Ordinal);
            if (supplementarySchools.Count == 0) supplementarySchools = null;
        }
        // Because && binds tighter than ||, a plan qualifies if it is approved in a regular
        // round, or if its school received a pushed notification in a supplementary round,
        // whatever its status. ToDictionary throws if a school has two plans with the same
        // category code.
        var groups = Records(data, "plan", setting.ExamId).ToArray()
            .Where(plan => plan.Status == "approved" && supplementarySchools is null || supplementarySchools?.Contains(plan.SchoolId ?? "") == true)
            .SelectMany(plan => PlanCategories(plan).Select(category => (Plan: plan, Category: category)))
            .ToDictionary(item => item.Plan.SchoolId + "|" + Text(item.Category["code"]), StringComparer.Ordinal);
        var placements = Records(data, "placement", setting.ExamId).ToArray();
        // Seats already held per school|category|bucket key; withdrawn and forfeited placements
        // free their seat, and every other status keeps it counted.
        var occupied = placements.Where(item => item.Status is not "withdrawn" and not "forfeited")
            .GroupBy(item => item.SchoolId + "|" + Text(item.Payload["categoryCode"]) + "|" + Text(item.Payload["quotaBucket"]))
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var candidates = new List<AdmissionCandidate>();
        // A candidate is skipped if it already holds a placement that is not cancelled, withdrawn
        // or forfeited. It is also skipped without a complete score on an approved registration,
        // or without a profile or registration for this exam.
        foreach (var preference in Records(data, "preference", setting.ExamId).Where(item => item.Status == "submitted" && Integer(item.Payload["round"], 1) == round))
        {
            if (placements.Any(item => item.UserId == preference.UserId && item.Status is not "cancelled" and not "withdrawn" and not "forfeited")) continue;
            var total = CandidateTotalScore(data, setting.ExamId, preference.UserId);
            if (total is null) continue;
            var profile = data.Operational.Profiles.FirstOrDefault(item => item.UserId == preference.UserId);
            var registration = data.Operational.Registrations.FirstOrDefault(item => item.UserId == preference.UserId && item.ExamId == setting.ExamId);
            if (profile is null || registration is null) continue;
            candidates.Add(new AdmissionCandidate(preference, profile, registration, total.Value, Number(registration.Data["featureScore"]), 0));
        }
        // Queue order is cultural score descending, then user id ordinally, so ties are processed
        // deterministically.
        var pending = new Queue<AdmissionCandidate>(candidates.OrderByDescending(item => item.CulturalScore).ThenBy(item => item.Preference.UserId, StringComparer.Ordinal));
        var proposals = new Dictionary<string, List<Proposal>>(StringComparer.Ordinal);
        while (pending.Count > 0)
        {
            var candidate = pending.Dequeue();
            var choices = candidate.Preference.Payload["choices"] as JsonArray ?? [];
            // The choice cursor only moves forward, so a displaced candidate resumes at its next
            // choice, and the loop ends once every candidate is held or out of choices.
            while (candidate.NextChoiceIndex < choices.Count)
            {
                var choiceIndex = candidate.NextChoiceIndex;
                var choice = choices[candidate.NextChoiceIndex++];
                if (!groups.TryGetValue(Text(choice?["schoolId"]) + "|" + Text(choice?["categoryCode"]), out var category)) continue;
                var specialty = Text(category.Category["specialtyCategory"]).Length > 0 || Text(category.Category["specialtyType"]).Length > 0;
                if (!CandidateEligibleForCategory(candidate.Profile.Data, category.Category)) continue;
                // The general bucket gets the category quota minus all indicator allocations; e.g.
                // quota 50 with allocations 10 and 5 leaves 35.
                var quotaBucket = "general"; var capacity = Number(category.Category["quota"]) - (category.Category["indicatorAllocations"] as JsonArray ?? []).Sum(item => Number(item?["quota"]));
                // Indicator preferences compete only for the allocation reserved for the
                // candidate's own school and need an eligible indicator qualification.
                if (Text(choice?["preferenceType"]) == "indicator")
                {
                    var indicator = Records(data, "indicator_qualification", setting.ExamId).FirstOrDefault(item => item.UserId == candidate.Preference.UserId);
                    var allocation = (category.Category["indicatorAllocations"] as JsonArray ?? []).FirstOrDefault(item => Text(item?["sourceSchoolId"]) == candidate.Profile.SchoolId);
                    if (!Boolean(indicator?.Payload["eligible"]) || allocation is null) continue;
                    quotaBucket = "indicator:" + candidate.Profile.SchoolId; capacity = Number(allocation["quota"]);
                }
                var bucket = $"{category.Plan.SchoolId}|{Text(category.Category["code"])}|{quotaBucket}";
                // Seats from earlier placements are subtracted and the result floored at zero;
                // e.g. 35 with 30 occupied leaves 5.
                var effectiveCapacity = Math.Max(0, (int)capacity - (occupied.GetValueOrDefault(bucket)));
                if (effectiveCapacity == 0) continue;
                // The feature score is added only for specialty categories, and the sum is rounded
                // to two places away from zero; e.g. 612.5 plus 38 gives 650.5. The stored
                // preference order is the 1-based choice position.
                var proposal = new Proposal(candidate, category.Plan, category.Category, choiceIndex + 1, quotaBucket, candidate.CulturalScore, candidate.FeatureScore, Math.Round(candidate.CulturalScore + (specialty ? candidate.FeatureScore : 0), 2, MidpointRounding.AwayFromZero), effectiveCapacity);
                var queue = proposals.GetValueOrDefault(bucket) ?? [];
                // The last entry after sorting is the weakest: lower total, then lower cultural
                // score, then the later user id.
                queue.Add(proposal); queue.Sort((left, right) =>
                {
                    var score = right.TotalScore.CompareTo(left.TotalScore); if (score != 0) return score;
                    var candidateScore = right.CulturalScore.CompareTo(left.CulturalScore);
                    return candidateScore != 0 ? candidateScore : StringComparer.Ordinal.Compare(left.Candidate.Preference.UserId, right.Candidate.Preference.UserId);
                });
                // When the bucket exceeds capacity the weakest proposal is dropped. If that is the
                // new one, the candidate tries its next choice. If nothing was dropped, the
                // candidate is held. Otherwise the bumped candidate is queued again.
                Proposal? displaced = null;
                if (queue.Count > effectiveCapacity) { displaced = queue[^1]; queue.RemoveAt(queue.Count - 1); }
                proposals[bucket] = queue;
                if (displaced == proposal) continue;
                if (displaced is null) break;
                pending.Enqueue(displaced.Candidate);
                break;
            }
        }
        // Proposals still held in any bucket become the results, with status school_review.
        var accepted = proposals.Values.SelectMany(item => item).OrderByDescending(item => item.TotalScore)
            .ThenBy(item => item.Candidate.Preference.UserId, StringComparer.Ordinal).ToArray();
        var now = NowIso();
        // The payload values include JsonNodes owned by category objects; a node can have only one
        // parent, so the serialize and deserialize round trip builds a fresh object from copies.
        return accepted.Select(item => new CandidateAdmissionRecord($"admission_placement_{setting.ExamId}_{item.Candidate.Preference.UserId}_{round}_{item.Category["code"]}", "placement", setting.ExamId, item.Candidate.Preference.UserId, item.Plan.SchoolId, "school_review", JsonSerializer.Deserialize<JsonObject>(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["choiceIndex"] = item.PreferenceOrder,
            ["feasibleChoiceIndex"] = item.PreferenceOrder,
            ["quotaBucket"] = item.Bucket,
            ["planId"] = item.Plan.Id,
            ["categoryCode"] = item.Category["code"],
            ["totalScore"] = item.TotalScore,
            ["categoryName"] = item.Category["name"],
            ["quotaCount"] = item.Category["quota"],
            ["round"] = round,
            ["setting"] = setting.Id,
            ["updatedAt"] = now
        }))!, now, now)).ToList();
    }

    /// <summary>
    /// A null result excludes the candidate from matching.
    /// </summary>
    private static double? CandidateTotalScore(AdmissionData data, string examId, string userId)
    {
        var registration = data.Operational.Registrations.FirstOrDefault(item => item.ExamId == examId && item.UserId == userId && item.Status == "approved");
        var summary = registration is null ? null : data.ResultSummaries.FirstOrDefault(item => item.RegistrationId == registration.Id);
        return summary?.Complete == true ? summary.TotalScore : null;
    }

    private static List<CandidateAdmissionRecord> AssignNoticeNumbers(AdmissionData data, IReadOnlyList<CandidateAdmissionRecord> placements)
    {
        // The highest stored serial per school and exam; new numbers continue from it. The NUL
        // separator keeps the two ids apart in the key.
        var serials = Records(data, "placement", null).Where(item => Number(item.Payload["noticeSerial"]) > 0)
            .GroupBy(item => item.SchoolId + "\0" + item.ExamId)
            .ToDictionary(group => group.Key, group => (int)group.Max(item => Number(item.Payload["noticeSerial"])), StringComparer.Ordinal);
        var assigned = new List<CandidateAdmissionRecord>();
        foreach (var group in placements.GroupBy(item => item.SchoolId + "\0" + item.ExamId))
        {
            var nextSerial = serials.GetValueOrDefault(group.Key);
            // Serials follow candidate number order within each school and exam, and the output is
            // grouped that way rather than kept in input order.
            foreach (var placement in group.OrderBy(item => data.Directory.Users.FirstOrDefault(user => user.Id == item.UserId)?.CandidateNumber, StringComparer.Ordinal))
            {
                // A placement that already has a notice number passes through unchanged and uses
                // no serial.
                if (Text(placement.Payload["noticeNumber"]).Length > 0) { assigned.Add(placement); continue; }
                nextSerial++;
                // Deep cloning leaves the incoming record's JSON untouched, and the with
                // expression makes a new record.
                var payload = placement.Payload.DeepClone().AsObject();
                payload["noticeSerial"] = nextSerial;
                // e.g. a stored maximum of 41 gives serial 42 and a number ending in -000042.
                payload["noticeNumber"] =
                    $"{CodePart(School(data, placement.SchoolId)?.Code, "SCHOOL")}-{CodePart(Text(data.Operational.Exams.FirstOrDefault(exam => exam.Id == placement.ExamId)?.Data["code"]), "EXAM")}-{nextSerial:000000}";
                assigned.Add(placement with { Payload = payload });
            }
        }
        return assigned;
    }

    private static JsonArray PublicAdmissionRows(AdmissionData data, IReadOnlyList<CandidateAdmissionRecord> admitted, int round)
    {
        // A missing finalizedRound counts as round 1. Rows are sorted by total score descending,
        // then by registration number.
        var rows = admitted.Where(item => Integer(item.Payload["finalizedRound"], 1) == round).Select(item =>
        {
            var user = data.Directory.Users.FirstOrDefault(user => user.Id == item.UserId);
            var profile = data.Operational.Profiles.FirstOrDefault(profile => profile.UserId == item.UserId);
            // A missing user or profile gives empty text fields; the row is still kept.
            return new JsonObject
            {
                ["registrationNumber"] = user?.CandidateNumber ?? "",
                ["name"] = Text(profile?.Data["name"]),
                ["totalScore"] = Number(item.Payload["totalScore"]),
                ["admittedSchool"] = School(data, item.SchoolId)?.Name ?? "",
                ["categoryName"] = Text(item.Payload["categoryName"]),
                ["idNumberMasked"] = PublicMaskId(Text(profile?.Data["idNumber"])),
                ["phoneMasked"] = MaskPhone(Text(profile?.Data["phone"]))
            };
        }).OrderByDescending(item => Number(item["totalScore"])).ThenBy(item => Text(item["registrationNumber"]), StringComparer.Ordinal).ToArray();
        return new JsonArray(rows);
    }
}
