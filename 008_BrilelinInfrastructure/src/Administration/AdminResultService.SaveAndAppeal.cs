/*
 * Handles two admin writes on exam results: reviewing a score appeal as it moves through a
 * multi-step approval workflow, and entering or publishing a subject score for an approved
 * registration. Both methods first resolve the admin from the session token, then load snapshots,
 * validate against them, and only then persist everything through one repository call. When a
 * score changes, it is replaced in the result snapshot and statistics are recalculated over that
 * whole list, so rank and pass fields reflect the new score. The "results" cache is then
 * invalidated.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminResultService : IAdminResultService
{
    public async Task<AdminEndpointResult> ReviewAppealAsync(string sessionToken, string resultId, JsonObject body,
        CancellationToken cancellationToken)
    {
        ResolvedAdmin admin = await ResolveAsync(sessionToken, false, cancellationToken);
        if (admin.Error != null) return admin.Error;

        // Only "approved" or "rejected" are accepted, and anything else returns 400 before any
        // snapshot is loaded.
        string status = Text(body["status"]);
        if (status != "approved" && status != "rejected")
            return Error(400, "复议处理状态无效");
        AdminOperationalSnapshot current = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        AdminAccountBatchSnapshot accountBatch = await directorySnapshotLoader.LoadAsync(cancellationToken);
        // The results are copied into a List so that Replace can swap in the reviewed score before
        // statistics are recalculated.
        List<AdminWorkflowResult> snapshot = (await resultSnapshotLoader.LoadAsync(cancellationToken)).ToList();
        AdminWorkflowResult result = snapshot.FirstOrDefault(item => item.Id == resultId);
        OperationalRegistration registration = current.Registrations.FirstOrDefault(item => item.Id == result?.RegistrationId);
        OperationalProfile profile = current.Profiles.FirstOrDefault(item => item.UserId == registration?.UserId);
        // A missing link anywhere in the chain from result to registration to profile returns the
        // same 404.
        if (result == null || registration == null || profile == null) return Error(404, "待处理的成绩复议不存在");
        if (!InScope(admin.User, profile)) return Error(403, "该成绩复议不在你的数据范围内");

        // The instance is found by the "score_appeal" business type and the result id. Its
        // CurrentStep is then matched against a step Position.
        AccountWorkflowInstance instance = accountBatch.Instances.FirstOrDefault(item => item.BusinessType == "score_appeal" && item.BusinessId == resultId);
        AccountWorkflow workflow = accountBatch.Workflows.FirstOrDefault(item => item.Id == instance?.WorkflowId);
        AccountWorkflowStep step = workflow?.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep);
        if (instance == null || workflow == null || step == null) return Error(409, "成绩复议流程状态异常");
        // Super admins skip both checks. Any other admin must be the current assignee and also
        // hold the level required by the current step.
        if (Level(admin.User) != "super" && (instance.AssigneeId != admin.User.Id || step.AdminLevel != Level(admin.User)))
            return Error(403, "该流程当前未分配给你，可由当前处理人转交");
        OperationalExam exam = current.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        // A missing exam passes this check because exam?.Data yields null.
        if (exam?.Data["archivedAt"] != null) return Error(409, "该考试已归档，成绩及复议流程已永久锁定");
        JsonObject subject = exam?.Subjects.FirstOrDefault(item => Text(item["id"]) == result.SubjectId);
        // With three steps, CurrentStep 3 is final and CurrentStep 2 is not. Because the test uses
        // >=, a step number past the count also counts as final.
        bool finalStep = instance.CurrentStep >= workflow.Steps.Count;
        // NaN stays in place unless this is a final-step approval, the only branch that reads and
        // stores reviewedScore.
        double reviewedScore = double.NaN;
        if (status == "approved" && finalStep)
        {
            reviewedScore = Number(body["reviewedScore"]);
            double fullScore = Number(subject?["fullScore"]);
            if (!AdminResultStatistics.IsValidScore(reviewedScore, fullScore))
                return Error(400, $"最终审批必须填写 0—{AdminResultStatistics.Format(fullScore)} 之间的整数或 .5 分数");
        }
        string now = NowIso();
        string note = Clean(Text(body["reviewNote"]), 300);
        string nextAssigneeId = null;
        AdminWorkflowResult updated = null;
        AdminResultCalculation metric = null;
        AccountWorkflowInstance nextInstance;
        string action;
        if (status == "rejected")
        {
            action = "reject";
            // Rejection ends the workflow at any step and clears the assignee. The score is
            // untouched, and updated and metric stay null.
            nextInstance = instance with { Status = "rejected", CompletedAt = now, AssigneeId = null };
        }
        else if (!finalStep)
        {
            action = "approve";
            // The next step is the one whose position is one past the current step number.
            AccountWorkflowStep nextStep = workflow.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep + 1);
            // If no step has the next position, or SelectAssignee finds nobody, the approval is
            // refused with 409 and nothing is saved.
            AdminUser pick = nextStep == null ? null : SelectAssignee(accountBatch, nextStep.AdminLevel, profile);
            if (pick == null) return Error(409, $"没有可承接“{nextStep?.Name ?? "下一审批步骤"}”的管理员");
            nextAssigneeId = pick.Id;
            // The instance advances one step and is reassigned, while its Status is left
            // unchanged.
            nextInstance = instance with
            {
                CurrentStep = instance.CurrentStep + 1,
                AssigneeId = pick.Id
            };
        }
        else
        {
            action = "approve";
            nextInstance = instance with
            {
                Status = "approved",
                CompletedAt = now,
                AssigneeId = null
            };
            double originalScore = result.Score;
            updated = result with
            {
                Score = reviewedScore,
                UpdatedAt = now
            };
            // The first Replace lets Calculate see the reviewed score among all results.
            // ApplyMetric then copies the computed fields into the record, and the second Replace
            // stores that final version.
            Replace(snapshot, updated);
            metric = AdminResultStatistics.Calculate(exam, current.Registrations, snapshot, now);
            updated = ApplyMetric(updated, metric);
            Replace(snapshot, updated);
            string resultLine = updated.Qualified == null
                ? "本科不判定单科达线"
                : (updated.Qualified.Value
                    ? $"达到{PassConclusion(subject, updated)}"
                    : $"未达到{PassConclusion(subject, updated)}");
            // The score-change line, the qualification line and the reviewer note are joined with
            // '；'. Empty parts are dropped, so a blank note adds no trailing separator.
            note = string.Join('；', new[]
            {
                $"原分 {AdminResultStatistics.Format(originalScore)} → 复核后 {AdminResultStatistics.Format(reviewedScore)}",
                resultLine,
                note
            }.Where(item => item.Length > 0));
        }
        // The audit keeps both the previous assignee and the next one. The next assignee is null
        // unless the workflow moved forward.
        AccountWorkflowAction audit = new(
            Uid("flow_action"),
            instance.Id,
            admin.User.Id,
            action,
            note,
            instance.AssigneeId,
            nextAssigneeId,
            now);
        string auditAction = status == "rejected"
            ? "退回成绩复议"
            : finalStep ? "复议终审并更新成绩" : "处理成绩复议";
        string detail = $"{Text(profile.Data["name"])} · {Text(exam?.Data["name"])} · {Text(subject?["name"])}" + (status == "approved" && finalStep
            ? $" · {AdminResultStatistics.Format(reviewedScore)} 分" : "");
        // The instance, audit, score and metric are handed over in one call. The score and metric
        // are null except on a final approval.
        await repository.ReviewAppealAsync(nextInstance, audit, updated, metric, Audit(admin.User, auditAction, detail), cancellationToken);
        // The cache is cleared only when a score actually changed.
        if (updated != null) await cache.InvalidateAsync("results");
        AdminWorkflowResult returned = updated ?? result;
        JsonObject data = RawResultJson(returned);
        // Rank and pass fields are added on top of RawResultJson. On reject or intermediate
        // approval they come from the unchanged result.
        data["rank"] = JsonValue.Create(returned.Rank);
        data["cohortSize"] = returned.CohortSize;
        data["rankPercent"] = JsonValue.Create(returned.RankPercent);
        data["passScore"] = JsonValue.Create(returned.PassScore);
        data["cutoffRank"] = JsonValue.Create(returned.CutoffRank);
        data["qualified"] = JsonValue.Create(returned.Qualified);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["workflow"] = WorkflowJson(accountBatch, nextInstance, audit),
            ["result"] = data
        });
    }

    public async Task<AdminEndpointResult> SaveAsync(string sessionToken, JsonObject body,
        CancellationToken cancellationToken)
    {
        // SaveAsync passes true here, where ReviewAppealAsync passes false.
        ResolvedAdmin admin = await ResolveAsync(sessionToken, true, cancellationToken);
        if (admin.Error != null) return admin.Error;

        AdminOperationalSnapshot current = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        // Scores can only be saved against a registration whose status is "approved".
        OperationalRegistration registration =
            current.Registrations.FirstOrDefault(item => item.Id == body["registrationId"]?.ToString() && item.Status == "approved");
        if (registration == null) return Error(404, "已通过的报名记录不存在");

        OperationalExam exam = current.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        if (exam?.Data["archivedAt"] != null) return Error(409, "该考试已归档，成绩已永久锁定");
        string subjectId = Text(body["subjectId"]);
        JsonObject subject = exam?.Subjects.FirstOrDefault(item => Text(item["id"]) == subjectId);
        // The subject must exist on the exam and also be among the subjects this registration
        // signed up for.
        if (subject == null || !SubjectIds(registration).Contains(subjectId)) return Error(400, "该考生未报名此科目");
        double score = Number(body["score"]);
        double fullScore = Number(subject["fullScore"]);
        if (!AdminResultStatistics.IsValidScore(score, fullScore))
            return Error(400, $"成绩必须在 0—{AdminResultStatistics.Format(fullScore)} 之间，且只能填写整数或 .5");

        // Only this exam's results are loaded, which is enough because Calculate is given only
        // this exam.
        List<AdminWorkflowResult> snapshot = (await resultSnapshotLoader.LoadForExamAsync(exam.Id, cancellationToken)).ToList();
        // Matching on registration and subject reuses the existing id, so saving again overwrites
        // rather than duplicating.
        AdminWorkflowResult existing = snapshot.FirstOrDefault(item =>
            item.RegistrationId == registration.Id && item.SubjectId == subjectId);
        // Publishing keeps the earlier PublishedAt if there was one, otherwise it uses now.
        // Unpublishing clears it and sets the pending status text.
        bool published = JsBoolean(body["published"]);
        string now = NowIso();
        AdminWorkflowResult result = new(
            existing?.Id ?? Uid("result"),
            registration.Id,
            subjectId,
            score,
            published ? "" : "待发布",
            published,
            now,
            published ? existing?.PublishedAt ?? now : null);
        Replace(snapshot, result);
        AdminResultCalculation metric = AdminResultStatistics.Calculate(exam, current.Registrations, snapshot, now);
        result = ApplyMetric(result, metric);
        OperationalProfile profile = current.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
        await repository.SaveAsync(
            new ResultWrite(result, existing == null, Audit(admin.User, published ? "发布成绩" : "保存成绩",
                $"{Text(profile?.Data["name"])} · {Text(subject["name"])} · {AdminResultStatistics.Format(score)}")),
            metric, cancellationToken);
        await cache.InvalidateAsync("results");
        // This response carries only RawResultJson, without the rank fields that ReviewAppealAsync
        // adds.
        JsonObject data = RawResultJson(result);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["result"] = data
        });
    }
}
