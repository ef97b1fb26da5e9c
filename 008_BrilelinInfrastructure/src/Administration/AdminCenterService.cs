/*
 * Lets super and school-level administrators list exam centers, submit requests to create or
 * change them, and review those requests through a configurable multi-step approval workflow. Each
 * public method resolves the session to an active admin, checks the admin level, then loads two
 * in-memory snapshots: one for accounts, schools and workflows, one for centers, rooms and change
 * requests. A submission stores a pending change request with staged rooms, a workflow instance
 * assigned to the least-loaded eligible admin, a submit action and an audit entry. A review either
 * rejects the request, advances it to the next step's assignee, or on the last step copies it into
 * a formal center with rooms.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Reads go through the two snapshot loaders and the authentication services; every write in this
/// class goes through the center repository, with one repository call per outcome.
/// </summary>
internal sealed class AdminCenterService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    RegionCatalog regionCatalog,
    AdminAccountBatchSnapshotLoader workflowSnapshotLoader,
    AdminCenterSnapshotLoader centerSnapshotLoader,
    AdminCenterRepository repository) : IAdminCenterService
{
    /// <summary>
    /// Used only to name the required level in the no-assignee error of SubmitAsync; the indexer
    /// throws KeyNotFoundException for a step level other than these three keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LevelNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["super"] = "超级管理员", ["school"] = "校级管理员", ["class"] = "班级管理员"
    };

    /// <summary>
    /// Super admins see every center, change request and school; school admins see only rows whose
    /// school id equals their own.
    /// </summary>
    public async Task<AdminEndpointResult> GetAsync(string? sessionToken, CancellationToken cancellationToken)
    {
        var admin = await ResolveAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;
        var user = admin.User!;
        // Class-level admins, and any level other than super or school, get 403 here and in every
        // other public method.
        if (!CanManageCenters(user)) return Error(403, "当前管理员层级无权执行此操作");

        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var centers = await centerSnapshotLoader.LoadAsync(cancellationToken);
        var centersJson = centers.Centers
            .Where(item => Level(user) == "super" || item.SchoolId == user.SchoolId)
            .Select(item => CenterJson(workflow, centers, item))
            .ToArray();
        var changes = centers.Changes
            .Where(item => Level(user) == "super" || item.SchoolId == user.SchoolId)
            .Select(item => ChangeJson(workflow, centers, item))
            .ToArray();
        var schools = workflow.Schools
            .Where(item => Level(user) == "super" || item.Id == user.SchoolId)
            .Select(SchoolJson)
            .ToArray();
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["centers"] = new JsonArray(centersJson),
            ["changeRequests"] = new JsonArray(changes),
            ["schools"] = new JsonArray(schools)
        });
    }

    /// <summary>
    /// Creates a pending "create" request rather than a center; the center appears only after the
    /// last approval step in ReviewAsync.
    /// </summary>
    public async Task<AdminEndpointResult> CreateAsync(string? sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        var admin = await ResolveAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;
        var user = admin.User!;
        if (!CanManageCenters(user)) return Error(403, "当前管理员层级无权执行此操作");
        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var centers = await centerSnapshotLoader.LoadAsync(cancellationToken);
        // Only super admins pick the school from the body; a school admin is pinned to their own
        // school, and a null school id becomes "", which then fails the check below with 400.
        var schoolId = Level(user) == "super" ? Clean(Text(body["schoolId"]), 64) : user.SchoolId ?? "";
        if (!workflow.Schools.Any(item => item.Id == schoolId)) return Error(400, "考点必须归属有效学校");
        // Passing no existing center makes the code-uniqueness check run against every formal
        // center and every pending request.
        var parsed = Parse(body, schoolId, null, centers);
        if (parsed.Error is not null) return parsed.Error;
        // A null center id marks the request as a create; ReviewAsync generates the center id on
        // final approval.
        return await SubmitAsync(user, workflow, centers, parsed.Value!, null, "create", cancellationToken);
    }

    public async Task<AdminEndpointResult> UpdateAsync(string? sessionToken, string centerId, JsonObject body, CancellationToken cancellationToken)
    {
        var admin = await ResolveAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;
        var user = admin.User!;
        if (!CanManageCenters(user)) return Error(403, "当前管理员层级无权执行此操作");
        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var centers = await centerSnapshotLoader.LoadAsync(cancellationToken);
        // The center must exist in the snapshot before scope and pending checks are made.
        var center = centers.Centers.FirstOrDefault(item => item.Id == centerId);
        if (center == null) return Error(404, "考点不存在");
        if (Level(user) != "super" && center.SchoolId != user.SchoolId) return Error(403, "只能维护本校考点");
        // A second request for the same center is refused with 409 while one is still pending.
        if (centers.Changes.Any(item => item.CenterId == center.Id && item.Status == "pending")) return Error(409, "该考点已有待审批变更，请处理完成后再提交");
        // The school comes from the stored center, so an update cannot move a center to another
        // school.
        var parsed = Parse(body, center.SchoolId, center, centers);
        if (parsed.Error is not null) return parsed.Error;
        return await SubmitAsync(user, workflow, centers, parsed.Value!, center.Id, "update", cancellationToken);
    }

    /// <summary>
    /// Reviews one pending request; the note is recorded on the request and the workflow action
    /// whether it is approved or rejected.
    /// </summary>
    public async Task<AdminEndpointResult> ReviewAsync(
        string? sessionToken, string changeRequestId, JsonObject body, CancellationToken cancellationToken)
    {
        var admin = await ResolveAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;
        var user = admin.User!;
        if (!CanManageCenters(user)) return Error(403, "当前管理员层级无权执行此操作");
        var status = Text(body["status"]);
        // The status is checked before any snapshot is loaded; anything but exactly "approved" or
        // "rejected" is a 400.
        if (status is not ("approved" or "rejected")) return Error(400, "审批状态无效");
        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var centers = await centerSnapshotLoader.LoadAsync(cancellationToken);
        // Requests that are already approved or rejected are not found here and return 404.
        var change = centers.Changes.FirstOrDefault(item => item.Id == changeRequestId && item.Status == "pending");
        if (change == null) return Error(404, "待审批的考点变更不存在");
        if (Level(user) != "super" && change.SchoolId != user.SchoolId) return Error(403, "该变更不在你的学校范围内");
        // Locates the pending instance for this request, its definition, and the step whose
        // position equals CurrentStep; if any of the three is missing the request is in an
        // inconsistent state and 409 is returned.
        var instance = workflow.Instances.FirstOrDefault(item => item.BusinessType == "center_change"
            && item.BusinessId == change.Id && item.Status == "pending");
        var workflowDefinition = workflow.Workflows.FirstOrDefault(item => item.Id == instance?.WorkflowId);
        var current = workflowDefinition?.Steps.FirstOrDefault(item => item.Position == instance?.CurrentStep);
        if (instance == null || workflowDefinition == null || current == null) return Error(409, "考点变更审批流程状态异常");
        // Super admins may act at any step for anyone; others must be the current assignee and
        // match the step's admin level.
        if (Level(user) != "super" && (instance.AssigneeId != user.Id || current.AdminLevel != Level(user)))
            return Error(403, "该流程当前未分配给你，可由当前处理人转交");

        var note = Clean(Text(body["reviewNote"]), 300);
        // The action records the current assignee as the sender; its target stays null except when
        // the request advances.
        var action = new AccountWorkflowAction(Uid("flow_action"), instance.Id, user.Id,
            status == "approved" ? "approve" : "reject", note, instance.AssigneeId, null, NowIso());
        // Built once so the same audit entry is written by whichever outcome follows.
        var audit = Audit(user, status == "approved" ? "审批考点变更" : "退回考点变更",
            $"{change.Name} · {(note.Length == 0 ? "无备注" : note)}");
        // Rejection ends the workflow at any step; request and instance share one timestamp and
        // the instance loses its assignee.
        if (status == "rejected")
        {
            var now = NowIso();
            var updated = change with { Status = "rejected", ReviewNote = note, ReviewedAt = now };
            var terminal = instance with { Status = "rejected", AssigneeId = null, CompletedAt = now };
            await repository.ProcessAsync(updated, terminal, action, audit, cancellationToken);
            // The snapshots still hold the old state, so the updated instance and the new action
            // are passed in explicitly.
            return Success(new JsonObject { ["ok"] = true, ["changeRequest"] = ChangeJson(workflow, centers, updated, terminal, [action]) });
        }
        // Positions are expected to run 1..Count: in a two-step workflow, approving at step 1
        // advances to step 2, while approving at step 2 falls through to final approval.
        if (instance.CurrentStep < workflowDefinition.Steps.Count)
        {
            var next = workflowDefinition.Steps.First(item => item.Position == instance.CurrentStep + 1);
            var assignee = SelectAssignee(workflow, next.AdminLevel, change.SchoolId);
            // If no admin can take the next step, nothing is written and the request stays where
            // it was.
            if (assignee == null) return Error(409, $"没有可承接“{next.Name}”的管理员");
            var nextInstance = instance with { CurrentStep = instance.CurrentStep + 1, AssigneeId = assignee.Id };
            var nextAction = action with { ToAssigneeId = assignee.Id };
            // The request stays pending; only its review note changes while the instance moves on.
            var updated = change with { ReviewNote = note };
            await repository.ProcessAsync(updated, nextInstance, nextAction, audit, cancellationToken);
            return Success(new JsonObject { ["ok"] = true, ["changeRequest"] = ChangeJson(workflow, centers, updated, nextInstance, [nextAction]) });
        }

        // Last step approved: the request and instance are closed and the staged data becomes the
        // formal center.
        var now2 = NowIso();
        var approved = change with { Status = "approved", ReviewNote = note, ReviewedAt = now2 };
        var terminal2 = instance with { Status = "approved", AssigneeId = null, CompletedAt = now2 };
        // Updates keep the existing center id; creates receive a fresh one.
        var centerId = change.CenterId ?? Uid("center");
        // Staged rooms become formal rooms; a staged room that carried a room id keeps it,
        // otherwise it gets a new id, and seats run from 1 to capacity (capacity 30 gives seats 1
        // to 30).
        var rooms = centers.ChangeRooms.Where(item => item.RequestId == change.Id).ToArray()
            .Select(item => new AdminCenterRoom(item.RoomId ?? Uid("room"), centerId, item.Code,
            item.Name, item.Building, item.Floor, item.Capacity, item.SeatPlan, 1, item.Capacity, item.RoomType, item.Status,
            item.Notes)).ToArray();
        // The second-to-last field joins "building name" per room with a full-width semicolon,
        // e.g. rooms A/101 and B/202 give "A 101；B 202"; the timestamp is taken again, so it may
        // differ slightly from now2.
        var formal = new AdminCenter(centerId, change.SchoolId, change.Code, change.Name, change.ProvinceCode, change.ProvinceName,
            change.CityCode, change.CityName, change.DistrictCode, change.DistrictName, change.Address, change.Contact,
            change.ManagerName, change.ManagerPhone, change.EmergencyPhone, change.GateOpenTime, change.Transport,
            change.CenterStatus, change.Notes, string.Join("；", rooms.Select(item => $"{item.Building} {item.Name}")), NowIso());
        // Request, instance, action, center, rooms and audit are handed to the repository in a
        // single call.
        await repository.ApplyAsync(approved, terminal2, action, formal, rooms, audit, cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["changeRequest"] = ChangeJson(workflow, centers, approved, terminal2, [action]) });
    }

    /// <summary>
    /// Opens the approval flow for a parsed center; shared by CreateAsync and UpdateAsync, which
    /// differ only in center id and request type.
    /// </summary>
    private async Task<AdminEndpointResult> SubmitAsync(
        AuthenticationUser user, AdminAccountBatchSnapshot workflow, AdminCenterSnapshot centers,
        ParsedCenter parsed, string? centerId, string requestType, CancellationToken cancellationToken)
    {
        // Takes the first active definition for center changes; its first listed step is treated
        // as position 1, matching the instance's starting CurrentStep.
        var definition = workflow.Workflows.FirstOrDefault(item => item.BusinessType == "center_change" && item.Active);
        if (definition == null || definition.Steps.Count == 0) return Error(409, "该业务尚未配置审批流程");
        var first = definition.Steps[0];
        var assignee = SelectAssignee(workflow, first.AdminLevel, parsed.SchoolId);
        // Nothing is stored when no active admin of the first step's level (and school, for school
        // level) exists.
        if (assignee == null) return Error(409, $"没有可承接“{first.Name}”的{LevelNames[first.AdminLevel]}");
        var now = NowIso();
        var changeId = Uid("center_change");
        // New requests start pending, with an empty review note and no review time; the requester
        // is the submitting admin.
        var change = new AdminCenterChange(changeId, centerId, parsed.SchoolId, requestType, parsed.Code, parsed.Name,
            parsed.ProvinceCode, parsed.ProvinceName, parsed.CityCode, parsed.CityName, parsed.DistrictCode, parsed.DistrictName,
            parsed.Address, parsed.Contact, parsed.ManagerName, parsed.ManagerPhone, parsed.EmergencyPhone, parsed.GateOpenTime,
            parsed.Transport, parsed.Status, parsed.Notes, "pending", "", user.Id, now, null);
        // Parse leaves RequestId empty, since the request id does not exist until here.
        var rooms = parsed.Rooms.Select(item => item with { RequestId = changeId }).ToArray();
        // The instance starts at step 1, assigned to the admin chosen above.
        var instance = new AccountWorkflowInstance(Uid("flow"), definition.Id, "center_change", change.Id, "pending",
            1, assignee.Id, NowIso(), null);
        // The submit action routes to the assignee, which counts toward that admin's "assigned"
        // tally in later SelectAssignee calls.
        var action = new AccountWorkflowAction(Uid("flow_action"), instance.Id, user.Id, "submit", "提交审批", null,
            assignee.Id, NowIso());
        var summary = requestType == "create" ? "提交新增考点审批" : "提交考点变更审批";
        await repository.CreateRequestAsync(change, rooms, instance, action, Audit(user, summary,
            $"{change.Name} · {rooms.Length} 个考场"), cancellationToken);
        // Answers 202 because the change is only requested; the new records are not in the
        // snapshots, so they are passed as overrides.
        return Result(202, new JsonObject
        {
            ["ok"] = true,
            ["changeRequest"] = ChangeJson(workflow, centers, change, instance, [action], rooms)
        });
    }

    /// <summary>
    /// Validates and normalizes the request body into a ParsedCenter, returning the first failure
    /// as a ready error result instead of throwing.
    /// </summary>
    private ParsedResult Parse(JsonObject body, string schoolId, AdminCenter? existing, AdminCenterSnapshot snapshot)
    {
        // Truncated to 30 characters, then upper-cased, so uniqueness and stored codes ignore the
        // submitted case.
        var code = Clean(Text(body["code"]), 30).ToUpperInvariant();
        var name = Clean(Text(body["name"]), 100);
        var address = Clean(Text(body["address"]), 200);
        // Region codes are passed untrimmed; a null result counts as a missing field.
        var region = regionCatalog.Resolve(Text(body["provinceCode"]), Text(body["cityCode"]), Text(body["districtCode"]));
        if (code.Length == 0 || name.Length == 0 || address.Length == 0 || region == null)
            return ParsedResult.Failed(Error(400, "请填写考点代码、名称、省市区县和详细地址"));
        // The rooms field must be a non-empty JSON array.
        if (body["rooms"] is not JsonArray rooms || rooms.Count == 0)
            return ParsedResult.Failed(Error(400, "请至少配置一个结构化考场"));
        // Codes compare case-insensitively; the center being updated is skipped, so keeping its
        // own code passes, while another center or another center's pending request holding "c01"
        // blocks "C01".
        if (snapshot.Centers.Any(item => item.Code.Equals(code, StringComparison.OrdinalIgnoreCase) && item.Id != existing?.Id)
            || snapshot.Changes.Any(item => item.Status == "pending" && item.Code.Equals(code, StringComparison.OrdinalIgnoreCase)
                && (existing == null || item.CenterId != existing.Id)))
        {
            return ParsedResult.Failed(Error(409, "考点代码已被正式档案或待审批申请占用"));
        }

        // Room codes must be unique within one request; since they are upper-cased first, "r1" and
        // "R1" collide.
        var codes = new HashSet<string>(StringComparer.Ordinal);
        var parsedRooms = new List<AdminCenterChangeRoom>();
        for (var index = 0; index < rooms.Count; index++)
        {
            // Errors name the room by its 1-based position in the array.
            if (rooms[index] is not JsonObject item) return ParsedResult.Failed(Error(400, $"第 {index + 1} 个考场的代码、名称、楼栋或容量无效"));
            var roomCode = Clean(Text(item["code"]), 30).ToUpperInvariant();
            var roomName = Clean(Text(item["name"]), 80);
            var building = Clean(Text(item["building"]), 80);
            // Number yields NaN for text that does not parse, which fails IsInteger; "30" passes,
            // "2.5", "0" and "abc" fail, and the range keeps the int cast below exact.
            var capacity = Number(item["capacity"]);
            if (roomCode.Length == 0 || roomName.Length == 0 || building.Length == 0 || !double.IsInteger(capacity) || capacity is < 1 or > int.MaxValue)
                return ParsedResult.Failed(Error(400, $"第 {index + 1} 个考场的代码、名称、楼栋或容量无效"));
            if (!codes.Add(roomCode)) return ParsedResult.Failed(Error(400, $"考场代码 {roomCode} 重复"));
            var roomType = Text(item["roomType"]);
            // An empty room id becomes null, meaning a new room on approval; an unknown roomType
            // becomes "standard", any status but "inactive" becomes "active", and the request id
            // is filled in by SubmitAsync.
            parsedRooms.Add(new AdminCenterChangeRoom(Uid("change_room"), "", Optional(Clean(Text(item["id"]), 64)), roomCode, roomName,
                building, Clean(Text(item["floor"]), 30), (int)capacity, Clean(Text(item["seatPlan"]), 500), 1, (int)capacity,
                roomType is "standard" or "computer" or "accessible" or "spare" ? roomType : "standard",
                Text(item["status"]) == "inactive" ? "inactive" : "active", Clean(Text(item["notes"]), 300)));
        }
        // The optional center fields are trimmed and truncated but may be empty; the status
        // defaults to "active" as for rooms.
        return ParsedResult.Succeeded(new ParsedCenter(schoolId, code, name, region.ProvinceCode, region.ProvinceName,
            region.CityCode, region.CityName, region.DistrictCode, region.DistrictName, address,
            Clean(Text(body["contact"]), 80), Clean(Text(body["managerName"]), 50), Clean(Text(body["managerPhone"]), 30),
            Clean(Text(body["emergencyPhone"]), 30), Clean(Text(body["gateOpenTime"]), 20), Clean(Text(body["transport"]), 500),
            Text(body["status"]) == "inactive" ? "inactive" : "active", Clean(Text(body["notes"]), 1000), parsedRooms));
    }

    /// <summary>
    /// Picks the eligible active admin with the fewest pending instances, then the fewest actions
    /// ever routed to them, then the earliest CreatedAt, then the smallest id; with 2 and 1 pending
    /// items the second admin wins. Super-level candidates ignore the school, school-level ones
    /// must match it, and any other level yields null.
    /// </summary>
    private static AdminUser? SelectAssignee(AdminAccountBatchSnapshot snapshot, string level, string? schoolId)
    {
        // Completed instances and unassigned ones do not count toward an admin's current load.
        var pending = snapshot.Instances.Where(item => item.Status == "pending" && item.AssigneeId != null)
            .GroupBy(item => item.AssigneeId!).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var assigned = snapshot.Actions.Where(item => item.ToAssigneeId != null).GroupBy(item => item.ToAssigneeId!)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        return snapshot.Users.Where(item => item.Role == "admin" && item.Active && item.AdminLevel == level
            && (level == "super" || level == "school" && item.SchoolId == schoolId))
            .OrderBy(item => pending.GetValueOrDefault(item.Id)).ThenBy(item => assigned.GetValueOrDefault(item.Id))
            .ThenBy(item => item.CreatedAt, StringComparer.Ordinal).ThenBy(item => item.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Renders a formal center with its rooms, the school name ("" if the school is not in the
    /// snapshot), and whether a pending request exists for it.
    /// </summary>
    private static JsonObject CenterJson(AdminAccountBatchSnapshot workflow, AdminCenterSnapshot snapshot, AdminCenter item)
    {
        var rooms = snapshot.Rooms.Where(room => room.CenterId == item.Id).Select(RoomJson).ToArray();
        return new JsonObject
        {
            ["id"] = item.Id, ["schoolId"] = item.SchoolId, ["code"] = item.Code, ["name"] = item.Name,
            ["provinceCode"] = item.ProvinceCode, ["provinceName"] = item.ProvinceName, ["cityCode"] = item.CityCode,
            ["cityName"] = item.CityName, ["districtCode"] = item.DistrictCode, ["districtName"] = item.DistrictName,
            ["address"] = item.Address, ["contact"] = item.Contact, ["managerName"] = item.ManagerName,
            ["managerPhone"] = item.ManagerPhone, ["emergencyPhone"] = item.EmergencyPhone, ["gateOpenTime"] = item.GateOpenTime,
            ["transport"] = item.Transport, ["status"] = item.Status, ["notes"] = item.Notes, ["rooms"] = new JsonArray(rooms),
            ["updatedAt"] = item.UpdatedAt,
            ["schoolName"] = workflow.Schools.FirstOrDefault(school => school.Id == item.SchoolId)?.Name ?? "",
            ["totalCapacity"] = snapshot.Rooms.Where(room => room.CenterId == item.Id && room.Status == "active").Sum(room => room.Capacity),
            ["pendingChange"] = snapshot.Changes.Any(change => change.CenterId == item.Id && change.Status == "pending")
        };
    }

    /// <summary>
    /// The overrides let callers render records that were just written but are not in the loaded
    /// snapshots; without them staged rooms and the first center-change instance of any status for
    /// this request are used.
    /// </summary>
    internal static JsonObject ChangeJson(
        AdminAccountBatchSnapshot workflow,
        AdminCenterSnapshot centers,
        AdminCenterChange item,
        AccountWorkflowInstance? instanceOverride = null,
        IReadOnlyList<AccountWorkflowAction>? extraActions = null,
        IReadOnlyList<AdminCenterChangeRoom>? roomOverride = null)
    {
        // A room override replaces the snapshot rooms entirely rather than adding to them.
        var rooms = (roomOverride ?? centers.ChangeRooms.Where(room => room.RequestId == item.Id).ToArray()).Select(ChangeRoomJson).ToArray();
        var instance = instanceOverride ?? workflow.Instances.FirstOrDefault(entry => entry.BusinessType == "center_change" && entry.BusinessId == item.Id);
        return new JsonObject
        {
            ["id"] = item.Id, ["centerId"] = JsonValue.Create(item.CenterId), ["schoolId"] = item.SchoolId,
            ["requestType"] = item.RequestType, ["code"] = item.Code, ["name"] = item.Name,
            ["provinceCode"] = item.ProvinceCode, ["provinceName"] = item.ProvinceName, ["cityCode"] = item.CityCode,
            ["cityName"] = item.CityName, ["districtCode"] = item.DistrictCode, ["districtName"] = item.DistrictName,
            ["address"] = item.Address, ["contact"] = item.Contact, ["managerName"] = item.ManagerName,
            ["managerPhone"] = item.ManagerPhone, ["emergencyPhone"] = item.EmergencyPhone, ["gateOpenTime"] = item.GateOpenTime,
            ["transport"] = item.Transport, ["centerStatus"] = item.CenterStatus, ["notes"] = item.Notes,
            ["status"] = item.Status, ["reviewNote"] = item.ReviewNote, ["requestedBy"] = JsonValue.Create(item.RequestedBy),
            ["createdAt"] = item.CreatedAt, ["reviewedAt"] = JsonValue.Create(item.ReviewedAt),
            ["schoolName"] = workflow.Schools.FirstOrDefault(school => school.Id == item.SchoolId)?.Name ?? "",
            ["rooms"] = new JsonArray(rooms),
            ["workflow"] = instance == null ? null : WorkflowJson(workflow, instance, extraActions)
        };
    }

    /// <summary>
    /// Actions from the snapshot come first, followed by any extra actions; a missing definition
    /// renders as an empty step list with a fixed default name.
    /// </summary>
    private static JsonObject WorkflowJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowInstance instance, IReadOnlyList<AccountWorkflowAction>? extraActions)
    {
        var definition = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        var assignee = snapshot.Users.FirstOrDefault(item => item.Id == instance.AssigneeId);
        var actions = snapshot.Actions.Where(item => item.InstanceId == instance.Id).Concat(extraActions ?? [])
            .Select(item => ActionJson(snapshot, item)).ToArray();
        // A finished instance keeps its last CurrentStep, so its detail still shows that step.
        var currentStep = definition?.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep);
        return new JsonObject
        {
            ["id"] = instance.Id,
            ["workflowId"] = instance.WorkflowId,
            ["businessType"] = instance.BusinessType,
            ["businessId"] = instance.BusinessId,
            ["status"] = instance.Status,
            ["currentStep"] = instance.CurrentStep,
            ["assigneeId"] = JsonValue.Create(instance.AssigneeId),
            ["createdAt"] = instance.CreatedAt,
            ["completedAt"] = JsonValue.Create(instance.CompletedAt),
            ["workflowName"] = definition?.Name ?? "未命名流程",
            ["steps"] = new JsonArray((definition?.Steps ?? []).Select(StepJson).ToArray()),
            ["currentStepDetail"] = currentStep == null ? null : StepJson(currentStep),
            ["assignee"] = assignee == null ? null : SafeUser(assignee),
            ["actions"] = new JsonArray(actions)
        };
    }

    /// <summary>
    /// Missing token, unknown session, missing, inactive or archived user all yield the same 401; a
    /// valid user who is not an admin gets 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string? token, CancellationToken cancellationToken)
    {
        if (token == null || token.Length == 0) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId == null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user == null || !user.Active || user.ArchivedAt != null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        return user.Role == "admin" ? new ResolvedAdmin(user, null) : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
    }

    /// <summary>
    /// Mirrors the stored formal room, including its seat range.
    /// </summary>
    private static JsonObject RoomJson(AdminCenterRoom item) => new()
    {
        ["id"] = item.Id,
        ["centerId"] = item.CenterId,
        ["code"] = item.Code,
        ["name"] = item.Name,
        ["building"] = item.Building,
        ["floor"] = item.Floor,
        ["capacity"] = item.Capacity,
        ["seatPlan"] = item.SeatPlan,
        ["seatStart"] = item.SeatStart,
        ["seatEnd"] = item.SeatEnd,
        ["roomType"] = item.RoomType,
        ["status"] = item.Status,
        ["notes"] = item.Notes
    };

    /// <summary>
    /// Like RoomJson, with the owning request id and the formal room id, which is null for a room
    /// that will be new.
    /// </summary>
    private static JsonObject ChangeRoomJson(AdminCenterChangeRoom item) => new()
    {
        ["id"] = item.Id,
        ["requestId"] = item.RequestId,
        ["roomId"] = JsonValue.Create(item.RoomId),
        ["code"] = item.Code,
        ["name"] = item.Name,
        ["building"] = item.Building,
        ["floor"] = item.Floor,
        ["capacity"] = item.Capacity,
        ["seatPlan"] = item.SeatPlan,
        ["seatStart"] = item.SeatStart,
        ["seatEnd"] = item.SeatEnd,
        ["roomType"] = item.RoomType,
        ["status"] = item.Status,
        ["notes"] = item.Notes
    };

    private static JsonObject SchoolJson(AdminSchool item) => new()
    {
        ["id"] = item.Id,
        ["name"] = item.Name,
        ["code"] = item.Code,
        ["address"] = item.Address,
        ["isSourceSchool"] = item.IsSourceSchool,
        ["isAdmissionSchool"] = item.IsAdmissionSchool,
        ["active"] = item.Active
    };

    private static JsonObject StepJson(AccountWorkflowStep item) => new()
    {
        ["id"] = item.Id,
        ["position"] = item.Position,
        ["name"] = item.Name,
        ["adminLevel"] = item.AdminLevel
    };

    /// <summary>
    /// Names come from the snapshot users; an unknown actor gets a fixed fallback label and unknown
    /// assignees an empty name.
    /// </summary>
    private static JsonObject ActionJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowAction item) => new()
    {
        ["id"] = item.Id,
        ["instanceId"] = item.InstanceId,
        ["actorId"] = JsonValue.Create(item.ActorId),
        ["action"] = item.Action,
        ["note"] = item.Note,
        ["fromAssigneeId"] = JsonValue.Create(item.FromAssigneeId),
        ["toAssigneeId"] = JsonValue.Create(item.ToAssigneeId),
        ["createdAt"] = item.CreatedAt,
        ["actorName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ActorId)?.DisplayName ?? "系统",
        ["fromAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.FromAssigneeId)?.DisplayName ?? "",
        ["toAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ToAssigneeId)?.DisplayName ?? ""
    };

    /// <summary>
    /// Exposes only these profile fields; a null admin level shows as "super", matching Level, and
    /// non-admins show null.
    /// </summary>
    private static JsonObject SafeUser(AdminUser item) => new()
    {
        ["id"] = item.Id,
        ["username"] = item.Username,
        ["role"] = item.Role,
        ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null,
        ["schoolId"] = JsonValue.Create(item.SchoolId),
        ["classId"] = JsonValue.Create(item.ClassId),
        ["displayName"] = item.DisplayName,
        ["candidateNumber"] = JsonValue.Create(item.CandidateNumber),
        ["mustChangePassword"] = item.MustChangePassword,
        ["totpEnabled"] = item.TotpEnabled,
        ["archived"] = item.ArchivedAt != null
    };

    /// <summary>
    /// Parses with the invariant culture, so "1.5" is always a dot decimal; failure gives NaN
    /// rather than an exception.
    /// </summary>
    private static double Number(JsonNode? node)
        => double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
    /// <summary>
    /// String values are unwrapped; numbers, booleans and nested nodes use their JSON text (the
    /// number 30 gives "30"), and a missing node gives "".
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString() ?? "";
    /// <summary>
    /// Trims before truncating, so "  abcd  " with maximum 2 becomes "ab".
    /// </summary>
    private static string Clean(string value, int maximum) { var trimmed = value.Trim(); return trimmed[..Math.Min(trimmed.Length, maximum)]; }
    private static string? Optional(string value) => value.Length == 0 ? null : value;
    private static bool CanManageCenters(AuthenticationUser user) { var level = Level(user); return level is "super" or "school"; }
    /// <summary>
    /// A null admin level counts as super, granting full scope everywhere in this class.
    /// </summary>
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";
    /// <summary>
    /// Fixed-width UTC text with milliseconds, so ordinal string order matches time order.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Prefix, base-36 Unix milliseconds, and eight hex digits from four random bytes.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";

    /// <summary>
    /// Digits are written from the end of the buffer; 16 slots exceed the 13 base-36 digits a
    /// non-negative long can need, and the do-while yields "0" for zero (35 gives "z", 36 gives
    /// "10").
    /// </summary>
    private static string ToBase36(long value)
    {
        Span<char> buffer = stackalloc char[16];
        var position = buffer.Length;
        do
        {
            buffer[--position] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)];
            value /= 36;
        } while (value > 0);
        return new string(buffer[position..]);
    }

    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(Uid("log"), user.Id, action, detail, NowIso());
    private static AdminEndpointResult Success(JsonObject body) => Result(200, body);
    private static AdminEndpointResult Result(int status, JsonObject body) => new(status, body);
    /// <summary>
    /// Every failure answers with ok false and a message under the given status.
    /// </summary>
    private static AdminEndpointResult Error(int status, string message) => Result(status, new JsonObject { ["ok"] = false, ["message"] = message });

    /// <summary>
    /// The factories set exactly one of Value and Error.
    /// </summary>
    private sealed record ParsedResult(ParsedCenter? Value, AdminEndpointResult? Error)
    {
        public static ParsedResult Succeeded(ParsedCenter value) => new(value, null);
        public static ParsedResult Failed(AdminEndpointResult error) => new(null, error);
    }

    /// <summary>
    /// Rooms here still carry an empty RequestId until SubmitAsync stamps them.
    /// </summary>
    private sealed record ParsedCenter(string SchoolId, string Code, string Name, string ProvinceCode, string ProvinceName,
        string CityCode, string CityName, string DistrictCode, string DistrictName, string Address, string Contact,
        string ManagerName, string ManagerPhone, string EmergencyPhone, string GateOpenTime, string Transport,
        string Status, string Notes, IReadOnlyList<AdminCenterChangeRoom> Rooms);

    /// <summary>
    /// Success is built directly with a user and a null error; failures go through Failed.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }

}
