/*
 * Generates the candidate accounts for an approved batch and chooses reviewers for workflow steps.
 * CompleteAsync runs after the final approval step. For each batch item, in position order, it
 * builds a candidate number from the active number rule, a random initial password and a new user.
 * It then saves the batch, items, users, workflow instance, action and audit entry in one
 * repository call. SelectAssignee balances reviewers by their current and past workload.
 * GenerateCandidateNumber derives each sequence from the candidate users seen so far, so the list
 * passed in must grow as accounts are made.
 */
using System.Net;
using System.Security.Cryptography;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAccountBatchService
{
    private async Task<AdminEndpointResult> CompleteAsync(
        AdminAccountBatchSnapshot snapshot,
        AuthenticationUser reviewer,
        AccountBatch batch,
        AccountWorkflowInstance instance,
        AccountWorkflowAction action,
        string note,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        // Items are sorted by Position, so numbers are handed out in the order the quotas were
        // submitted.
        var items = snapshot.Items.Where(item => item.BatchId == batch.Id).OrderBy(item => item.Position).ToArray();
        // An item that already has a user or a candidate number means accounts were generated
        // before, so the whole batch is refused rather than partly regenerated.
        if (items.Length == 0 || items.Any(item => item.UserId is not null || item.CandidateNumber.Length > 0))
        {
            return Error((int)HttpStatusCode.Conflict, "批次明细异常或已经生成过账号");
        }
        // Only the first active rule is used; a rule with no segments would produce an empty
        // number, so it counts as unconfigured.
        var rule = snapshot.NumberRules.FirstOrDefault(item => item.Active);
        if (rule is null || rule.Segments.Count == 0)
        {
            return Error((int)HttpStatusCode.Conflict, "尚未配置可用的报名号生成规则");
        }

        // A mutable copy of the users, grown below, so each later number's sequence counts the
        // candidates created earlier in this same loop.
        var users = snapshot.Users.ToList();
        var generatedItems = new List<AccountBatchItem>();
        var generatedCandidates = new List<GeneratedBatchCandidate>();
        foreach (var (item, index) in items.Select((item, index) => (item, index)))
        {
            // Every class must still belong to the batch's school; one bad item aborts the batch
            // before anything is saved.
            var schoolClass = snapshot.Classes.FirstOrDefault(entry => entry.Id == item.ClassId && entry.SchoolId == batch.SchoolId);
            if (schoolClass is null)
            {
                return Error((int)HttpStatusCode.Conflict, "批次包含无效班级，无法生成账号");
            }
            var candidateNumber = GenerateCandidateNumber(snapshot, users, rule, batch.SchoolId);
            var userId = Uid("usr");
            // Six random bytes encode to eight Base64Url characters, so every initial password is
            // "Init-" plus eight characters; only its hash goes to the candidate record, while the
            // plain text is kept on the batch item.
            var initialPassword = "Init-" + Base64Url(RandomNumberGenerator.GetBytes(6));
            // Placeholder names are numbered from 001 by position in this batch, e.g. the third
            // item gets 003.
            var displayName = $"待补录考生 {index + 1:000}";
            var now = NowIso();
            var school = snapshot.Schools.FirstOrDefault(entry => entry.Id == batch.SchoolId);
            generatedCandidates.Add(new GeneratedBatchCandidate(
                userId,
                candidateNumber,
                _passwords.Hash(initialPassword),
                displayName,
                batch.SchoolId,
                item.ClassId,
                now,
                Uid("profile"),
                school?.Name ?? "",
                schoolClass.Name,
                NowIso()));
            generatedItems.Add(item with { CandidateNumber = candidateNumber, InitialPassword = initialPassword, UserId = userId, CreatedAt = NowIso() });
            // Appending the new candidate here is what makes the next GenerateCandidateNumber call
            // return sequence + 1.
            users.Add(new AdminUser(userId, candidateNumber, "candidate", null, batch.SchoolId, item.ClassId, displayName, candidateNumber, true, true, false, null, now));
        }

        // Final approval closes the instance and clears the assignee, so the workflow no longer
        // counts as anyone's pending work.
        var completedInstance = instance with { Status = "approved", CompletedAt = NowIso(), AssigneeId = null };
        var completedBatch = batch with { Status = "approved", ReviewNote = note, ReviewedAt = NowIso() };
        await _repository.CompleteAsync(completedBatch, generatedItems, generatedCandidates, completedInstance, action, audit, cancellationToken);
        var updatedSnapshot = snapshot with { Users = users };
        return Success(new System.Text.Json.Nodes.JsonObject
        {
            ["ok"] = true,
            ["batch"] = BatchView(updatedSnapshot, completedBatch, generatedItems, completedInstance, [action])
        });
    }

    /// <summary>
    /// Only levels "super" and "school" can match; for any other level the filter rejects every
    /// user and null is returned.
    /// </summary>
    private static AdminUser? SelectAssignee(AdminAccountBatchSnapshot snapshot, string level, string schoolId)
    {
        // Current load: the number of pending instances each admin holds right now.
        var pending = snapshot.Instances
            .Where(item => item.Status == "pending" && item.AssigneeId is not null)
            .GroupBy(item => item.AssigneeId!)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        // Lifetime load: how many times each admin has ever been handed a workflow, used to break
        // ties in current load.
        var assigned = snapshot.Actions
            .Where(item => item.ToAssigneeId is not null)
            .GroupBy(item => item.ToAssigneeId!)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        // Example: if A and B each hold 1 pending instance, and A received 5 assignments in total
        // while B received 3, B is chosen. Remaining ties go to the earlier CreatedAt, then the
        // lower Id.
        return snapshot.Users
            .Where(item => item.Role == "admin" && item.Active && item.AdminLevel == level && (level == "super" || (level == "school" && item.SchoolId == schoolId)))
            .OrderBy(item => pending.GetValueOrDefault(item.Id))
            .ThenBy(item => assigned.GetValueOrDefault(item.Id))
            .ThenBy(item => item.CreatedAt, StringComparer.Ordinal)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private static string GenerateCandidateNumber(AdminAccountBatchSnapshot snapshot, IReadOnlyList<AdminUser> users, AccountNumberRule rule, string schoolId)
    {
        // The year comes from the local clock. Its width is taken from the right, defaults to 4
        // digits when Width is 0 and is never fewer than 2; Width 2 keeps the last two digits.
        var year = DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var schoolCode = snapshot.Schools.FirstOrDefault(item => item.Id == schoolId)?.Code ?? "";
        // The prefix is the joined year and school-code segments; literal and gender segments
        // count as empty here and are dropped, as is an empty school code.
        var prefix = string.Join(rule.Separator, rule.Segments.Where(item => item.Type != "sequence").Select(item => item.Type == "year" ? year[^Math.Min(year.Length, Math.Max(2, item.Width == 0 ? 4 : item.Width))..] : item.Type == "school_code" ? schoolCode : "").Where(item => item.Length > 0));
        // The sequence is the number of candidate users whose number starts with that prefix, plus
        // one. Example: separator "-", segments school_code "AB" and sequence with Width 0, and 12
        // matching candidates give "AB-0013".
        var sequence = users.Count(item => item.Role == "candidate" && item.CandidateNumber is not null && (prefix.Length == 0 || item.CandidateNumber.StartsWith(prefix, StringComparison.Ordinal))) + 1;
        return string.Join(rule.Separator, rule.Segments.Select(segment => segment.Type switch
        {
            "year" => year[^Math.Min(year.Length, Math.Max(2, segment.Width == 0 ? 4 : segment.Width))..],
            "school_code" => schoolCode.Length == 0 ? "NOSCHOOL" : schoolCode,
            "gender" => "X",
            "sequence" => sequence.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(Math.Max(1, segment.Width == 0 ? 4 : segment.Width), '0'),
            _ => Clean(segment.Value, 20).ToUpperInvariant()
        }));
    }

}
