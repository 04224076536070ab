/*
 * Holds a fixed, in-code table of 56 screen registrations and answers three kinds of question
 * about it. The table is built once, when the class is first used, by Create, which turns numbered
 * entries into SCR-prefixed ids through Screen. Resolve looks up one entry by its route template,
 * and ForRole filters the table for a role. Validate checks the table against the expected id set
 * and looks for clashing ids, routes and state keys, and it can also compare surface type names
 * found elsewhere. All of them read the same shared All list, and no method changes it.
 */
namespace ProgressBoard.Application.Shell;

/// <summary>
/// The class is static and holds no state apart from All, so every caller sees the same
/// registrations in the order they are written in Create.
/// </summary>
public static class ScreenRegistry
{
    /// <summary>
    /// Initialised once from Create; its order is the written order, and ForRole keeps that order
    /// in its results. Validate expects exactly 56 entries here.
    /// </summary>
    public static IReadOnlyList<ScreenRegistration> All { get; } = Create();
    /// <summary>
    /// Compares the trimmed argument with each Route as a whole string, ignoring case, so a
    /// template such as projects/{projectId} is found only when it is passed literally, not as a
    /// filled path like projects/42. A null route yields null from the conditional Trim call and
    /// matches nothing, so it ends in KeyNotFoundException, as an unknown route does. If two routes
    /// differ only in case, SingleOrDefault throws InvalidOperationException instead; Validate
    /// reports that case under DuplicateRoutes.
    /// </summary>
    public static ScreenRegistration Resolve(string route) => All.SingleOrDefault(x=>string.Equals(x.Route,route?.Trim(),StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("登録されていない画面です。");
    /// <summary>
    /// Keeps an entry when its Roles flags share at least one bit with role, so screen 52, marked
    /// Administrator|Accounting, is returned for either role alone. Entries marked DevelopmentOnly,
    /// such as the personal/pins screen, are left out for every role. A role value of zero shares
    /// no bit and gives an empty array.
    /// </summary>
    public static IReadOnlyList<ScreenRegistration> ForRole(ShellRole role) => All.Where(x=>x.ImplementationState!=ScreenImplementationState.DevelopmentOnly && (x.Roles & role)!=0).ToArray();
    /// <summary>
    /// Returns every problem list rather than stopping at the first, with each list sorted; IsValid
    /// is true only when the count is right and all lists are empty. Passing no discovered surface
    /// types skips the surface check, because that list then stays empty.
    /// </summary>
    public static ScreenRegistryValidation Validate(IEnumerable<string>? discoveredSurfaceTypes=null)
    {
        // The expected ids are SCR-001 to SCR-055 (the 000 format pads 7 to 007) plus
        // PROP-SCR-CAL-ENTRY, 56 in all, matching the ids Screen builds and the one entry created
        // directly.
        string[] expected=Enumerable.Range(1,55).Select(i=>$"SCR-{i:000}").Append("PROP-SCR-CAL-ENTRY").ToArray();
        // These are raw per-entry values with duplicates kept, so Dup can find repeats.
        string[] ids=All.Select(x=>x.ScreenId).ToArray(),routes=All.Select(x=>x.Route).ToArray(),states=All.Select(x=>x.StateKey).ToArray();
        // Several screens share a surface type, for example the calendar view used by screens 16
        // and 55, so the union is de-duplicated with ordinal, case-sensitive comparison.
        string[] surfaces=All.SelectMany(x=>x.SurfaceTypes).Distinct(StringComparer.Ordinal).ToArray();
        // A null argument becomes an empty array, which leaves UnregisteredSurfaceTypes empty;
        // repeated discovered names are collapsed so each is reported once.
        string[] discovered=discoveredSurfaceTypes?.Distinct(StringComparer.Ordinal).ToArray()??[];
        // Except also removes repeats, so each missing id appears once; ids are compared
        // case-sensitively, so scr-001 would not count as SCR-001.
        string[] missing=expected.Except(ids,StringComparer.Ordinal).Order().ToArray();
        // Ids are checked with ordinal comparison, but routes and state keys ignore case, matching
        // how Resolve compares routes; two routes such as admin/users and Admin/Users therefore
        // count as a duplicate.
        string[] duplicateIds=Dup(ids),duplicateRoutes=Dup(routes,StringComparer.OrdinalIgnoreCase),duplicateStates=Dup(states,StringComparer.OrdinalIgnoreCase);
        // These are names found in discovered but absent from every registration's SurfaceTypes;
        // registered types that were not discovered are not reported.
        string[] unmappedSurfaces=discovered.Except(surfaces,StringComparer.Ordinal).Order().ToArray();
        // The count check catches an extra registration whose id is outside the expected set,
        // which none of the lists reports: with 57 unique entries and nothing missing, IsValid is
        // false while every list is empty.
        return new ScreenRegistryValidation(All.Count==56 && missing.Length==0 && duplicateIds.Length==0 && duplicateRoutes.Length==0 && duplicateStates.Length==0 && unmappedSurfaces.Length==0,missing,duplicateIds,duplicateRoutes,duplicateStates,unmappedSurfaces);
    }
    /// <summary>
    /// Each Screen call gives the numeric part of the id, the route, the allowed roles, the
    /// capability, view model name, state key, LegacyReplacement value, test id and implementation
    /// state, then one or more surface type names collected by params. The last entry is built
    /// directly because its id does not follow the SCR-nnn pattern, and its surface types are
    /// passed as a collection expression. Adding a screen means updating the expected ids and the
    /// count in Validate as well.
    /// </summary>
    static IReadOnlyList<ScreenRegistration> Create() =>
    [
        Screen(1,"auth/login",ShellRole.All,"Auth.Login","LoginViewModel","auth.login","shell/home","PMT-191",ScreenImplementationState.Shared,"LandeRia.Wpf.BrilevioLoginWindow"),
        Screen(2,"shell/home",ShellRole.AllInternal,"Project.Read","HomeShellViewModel","shell.home","shell/home","PMT-192",ScreenImplementationState.Partial,"ProgressBoard.IxvoFenMenuWindow"),
        Screen(3,"shell/navigation",ShellRole.AllInternal,"Project.Read","ShellNavigationViewModel","shell.navigation","shell/home","PMT-193",ScreenImplementationState.Partial,"ProgressBoard.Views.Common.LegacyNavigationWindow"),
        Screen(4,"shell/activation",ShellRole.AllInternal,"Project.Read","ShellActivationViewModel","shell.activation","shell/home","PMT-194",ScreenImplementationState.Partial,"ProgressBoard.Views.Common.ExistingInstanceWindow"),
        Screen(5,"shell/authorization",ShellRole.AllInternal,"Session.Refresh","ShellAuthorizationViewModel","shell.authorization","shell/home","PMT-195",ScreenImplementationState.Partial,"ProgressBoard.Views.Common.AuthorizationRevokedWindow"),
        Screen(6,"projects",ShellRole.AllInternal,"Project.Read","ProjectListViewModel","project.list","projects","PMT-196",ScreenImplementationState.Partial,"ProgressBoard.MainWindow"),
        Screen(7,"projects/{projectId}",ShellRole.AllInternal,"Project.Read","ProjectCoverViewModel","project.cover","projects/{projectId}/basic","PMT-197",ScreenImplementationState.Partial,"ProgressBoard.ProjectBasicInfoWindow"),
        Screen(8,"projects/{projectId}/basic",ShellRole.AllInternal,"Project.Write","ProjectBasicInfoViewModel","project.basic","projects/{projectId}/basic","PMT-198",ScreenImplementationState.Partial,"ProgressBoard.ProjectEditorWindow","ProgressBoard.Views.Project.ProjectTaskProjectionPanel", "ProgressBoard.ProjectBasicInfoHubWindow"),
        Screen(9,"projects/{projectId}/majors/{majorId}",ShellRole.AllInternal,"Major.Read","MajorWorkspaceViewModel","project.major","projects/{projectId}/majors/{majorId}","PMT-199",ScreenImplementationState.Partial,"ProgressBoard.MajorWorkspaceWindow","ProgressBoard.HierarchyDailyReportInputWindow"),
        Screen(10,"projects/{projectId}/majors/{majorId}/middles/{middleId}",ShellRole.AllInternal,"Middle.Read","MiddleWorkspaceViewModel","project.middle","projects/{projectId}/majors/{majorId}/middles/{middleId}","PMT-200",ScreenImplementationState.Partial,"ProgressBoard.MiddleWorkspaceWindow"),
        Screen(11,"projects/{projectId}/documents",ShellRole.AllInternal,"Document.Read","ProjectDocumentsViewModel","project.documents","projects/{projectId}/documents","PMT-203",ScreenImplementationState.Partial,"ProgressBoard.ProjectDocumentsWorkspaceWindow"),
        Screen(12,"projects/{projectId}/schedule",ShellRole.AllInternal,"Schedule.Read","ScheduleWorkspaceViewModel","project.schedule","projects/{projectId}/schedule","PMT-205",ScreenImplementationState.Partial,"ProgressBoard.ProjectScheduleWorkspaceWindow"),
        Screen(13,"projects/{projectId}/tasks/{taskId}",ShellRole.AllInternal,"Task.Read","TaskWorkspaceViewModel","project.task","projects/{projectId}/tasks/{taskId}","PMT-206",ScreenImplementationState.Partial,"ProgressBoard.SmallTaskWorkspaceWindow"),
        Screen(14,"inbox",ShellRole.AllInternal,"Inbox.Read","PersonalInboxViewModel","personal.inbox","inbox","PMT-207",ScreenImplementationState.Partial,"ProgressBoard.PersonalInboxWindow","ProgressBoard.Controls.SidePanel"),
        Screen(15,"admin/project-users",ShellRole.Administrator,"UserAdmin.Manage","ProjectUsersViewModel","admin.project-users","admin/project-users","PMT-208",ScreenImplementationState.Partial,"ProgressBoard.ProjectManagementUsersWindow"),
        Screen(16,"calendar",ShellRole.AllInternal,"Calendar.Read","CalendarWorkspaceViewModel","calendar.workspace","calendar","PMT-209",ScreenImplementationState.Partial,"ProgressBoard.CalendarView"),
        Screen(17,"personal/pins",ShellRole.AllInternal,"PersonalPin.Read","PersonalPinViewModel","personal.pins","personal/pins","PMT-210",ScreenImplementationState.DevelopmentOnly,"ProgressBoard.PersonalOrderWindow"),
        Screen(18,"personal/replies",ShellRole.AllInternal,"Reply.Read","ReplyRequiredViewModel","personal.replies","inbox","PMT-211",ScreenImplementationState.Partial,"ProgressBoard.PendingLockWindow"),
        Screen(19,"personal/schedule",ShellRole.AllInternal,"TaskSchedule.Read","PendingSupportViewModel","personal.schedule","personal/schedule","PMT-212",ScreenImplementationState.Partial,"ProgressBoard.PendingSupportWindow"),
        Screen(20,"personal/bulk-reply",ShellRole.AllInternal,"Reply.Write","BulkReplyViewModel","personal.bulk-reply","personal/bulk-reply","PMT-213",ScreenImplementationState.Partial,"ProgressBoard.PileUpWindow"),
        Screen(21,"projects/{projectId}/tasks/new",ShellRole.AllInternal,"Task.Write","TaskRequestViewModel","project.task-request","projects/{projectId}/tasks/new","PMT-214",ScreenImplementationState.Partial,"ProgressBoard.AskWindow"),
        Screen(22,"admin/notifications",ShellRole.Administrator,"NotificationAdmin.Read","NotificationAdminViewModel","admin.notifications","admin/notifications","PMT-215",ScreenImplementationState.Partial,"ProgressBoard.AdminWindow"),
        Screen(23,"admin/masters",ShellRole.Administrator,"Master.Manage","MasterWorkspaceViewModel","admin.masters","admin/masters","PMT-216",ScreenImplementationState.Partial,"ProgressBoard.BusinessMasterWindow"),
        Screen(24,"partners",ShellRole.AllInternal,"Partner.Read","PartnerRouteViewModel","partner.route","partners","PMT-217",ScreenImplementationState.Shared,"ProgressBoard.IxvoFenMenuWindow"),
        Screen(25,"admin/ai-usage",ShellRole.Administrator,"AiUsage.Read","AiUsageViewModel","admin.ai-usage","admin/ai-usage","PMT-218",ScreenImplementationState.Partial,"ProgressBoard.AiTokenWindow"),
        Screen(26,"admin/ai-policy",ShellRole.Administrator,"AiPolicy.Manage","AiPolicyViewModel","admin.ai-policy","admin/ai-policy","PMT-219",ScreenImplementationState.Partial,"ProgressBoard.AiUserPolicyWindow","ProgressBoard.AdminAiWishWindow"),
        Screen(27,"development/features",ShellRole.Administrator,"Development.Access","DevelopmentFeatureViewModel","development.features","shell/home","PMT-220",ScreenImplementationState.Shared,"ProgressBoard.Views.FeatureWorkspaceWindow"),
        Screen(28,"ai",ShellRole.AllInternal,"Ai.Use","AiWorkspaceViewModel","ai.workspace","ai","PMT-221",ScreenImplementationState.Partial,"ProgressBoard.Views.Ai.AiWorkspaceWindow"),
        Screen(29,"projects/{projectId}/knowledge",ShellRole.AllInternal,"Knowledge.Read","ProjectKnowledgeViewModel","project.knowledge","projects/{projectId}/knowledge","PMT-222",ScreenImplementationState.Partial,"ProgressBoard.Views.Markdown.ProjectKnowledgePanel"),
        Screen(30,"projects/{projectId}/notebooklm",ShellRole.AllInternal,"NotebookLm.Read","NotebookLmPanelViewModel","project.notebooklm","projects/{projectId}/notebooklm","PMT-223",ScreenImplementationState.Partial,"ProgressBoard.Views.NotebookLm.NotebookLmPanel"),
        Screen(31,"projects/{projectId}/notebooklm/capacity",ShellRole.AllInternal,"NotebookLm.Operate","NotebookLmCapacityViewModel","project.notebooklm.capacity","projects/{projectId}/notebooklm/capacity","PMT-226",ScreenImplementationState.Partial,"ProgressBoard.Views.NotebookLm.NotebookLmCapacityDialog"),
        Screen(32,"calendar/proposals",ShellRole.AllInternal,"Calendar.Propose","CalendarProposalViewModel","calendar.proposals","calendar/proposals","PMT-227",ScreenImplementationState.Partial,"ProgressBoard.Views.Calendar.CalendarProposalPanel"),
        Screen(33,"projects/{projectId}/external-orders",ShellRole.AllInternal,"ExternalOrder.Read","ExternalOrderPanelViewModel","project.external-orders","projects/{projectId}/external-orders","PMT-228",ScreenImplementationState.Partial,"ProgressBoard.Views.ExternalOrder.ExternalOrderPanel"),
        Screen(34,"projects/{projectId}/hierarchy/limits",ShellRole.AllInternal,"Hierarchy.Read","HierarchyLimitStatusViewModel","project.hierarchy.limits","projects/{projectId}/hierarchy/limits","PMT-229",ScreenImplementationState.Partial,"ProgressBoard.Views.Hierarchy.HierarchyLimitStatusPanel"),
        Screen(35,"admin/masters/structure-colors",ShellRole.Administrator,"Master.Manage","PmMasterColorViewModel","admin.master.colors","admin/masters/structure-colors","PMT-230",ScreenImplementationState.Partial,"ProgressBoard.Views.Master.PmMasterColorPanel"),
        Screen(36,"admin/masters/seed",ShellRole.Administrator,"Master.Manage","PmMasterSeedViewModel","admin.master.seed","admin/masters/seed","PMT-231",ScreenImplementationState.Partial,"ProgressBoard.Views.Master.PmMasterSeedPanel"),
        Screen(37,"admin/masters/project-templates",ShellRole.Administrator,"ProjectTemplate.Manage","StandardProjectTemplateViewModel","admin.master.templates","admin/masters/project-templates","PMT-232",ScreenImplementationState.Partial,"ProgressBoard.Views.Templates.StandardProjectTemplatePanel"),
        Screen(38,"preferences/structure-colors",ShellRole.AllInternal,"Preference.Write","UserStructureColorPreferenceViewModel","personal.structure-colors","preferences/structure-colors","PMT-233",ScreenImplementationState.Partial,"ProgressBoard.Views.UserPreferences.UserStructureColorPreferencePanel"),
        Screen(39,"help/{context}",ShellRole.All,"Help.Read","HelpViewModel","help.context","help/{context}","PMT-234",ScreenImplementationState.Partial,"ProgressBoard.HelpWindow","ProgressBoard.Controls.HelpButton"),
        Screen(40,"dialog/text/{field}",ShellRole.AllInternal,"Field.Edit","FieldInputViewModel","dialog.field-input","dialog/text/{field}","PMT-235",ScreenImplementationState.Partial,"ProgressBoard.TextInputWindow"),
        Screen(41,"shared/brand",ShellRole.All,"Brand.Read","BrandFooterViewModel","shared.brand","shared/brand","PMT-236",ScreenImplementationState.Partial,"ProgressBoard.Views.Common.BrandInfoWindow","ProgressBoard.Controls.BrandFooter"),
        Screen(42,"development/help",ShellRole.Administrator,"Development.Access","DevelopmentHelpViewModel","development.help","shell/home","PMT-237",ScreenImplementationState.Shared,"ProgressBoard.Controls.DevHelpButton"),
        Screen(43,"shared/login",ShellRole.All,"Auth.Login","SharedLoginViewModel","shared.login","auth/login","PMT-238",ScreenImplementationState.Shared,"LandeRia.Wpf.BrilevioLoginWindow"),
        Screen(44,"admin/users/{userId}",ShellRole.Administrator,"UserAdmin.Manage","UserEditViewModel","admin.user-edit","admin/users/{userId}","PMT-239",ScreenImplementationState.Shared,"LandeRia.Wpf.NwsUserEditWindow"),
        Screen(45,"admin/users",ShellRole.Administrator,"UserAdmin.Manage","UsersViewModel","admin.users","admin/users","PMT-240",ScreenImplementationState.Shared,"LandeRia.Wpf.NwsUsersWindow"),
        Screen(46,"admin/settings",ShellRole.Administrator,"Settings.Manage","AdminSettingsViewModel","admin.settings","admin/settings","PMT-241",ScreenImplementationState.Shared,"AltaRo.Wpf.BrilevioAdminWindow"),
        Screen(47,"dialog/print",ShellRole.AllInternal,"Print.Use","PrintSetupViewModel","dialog.print","schedule/print-preview","PMT-242",ScreenImplementationState.Partial,"ProgressBoard.Views.Project.SchedulePrintSetupWindow"),
        Screen(48,"dialog/message",ShellRole.All,"Dialog.Show","MessageDialogViewModel","dialog.message","dialog/message","PMT-243",ScreenImplementationState.Partial,"ProgressBoard.Views.Common.MessageDialogWindow"),
        Screen(49,"projects/{projectId}/tasks/{taskId}/daily-report",ShellRole.AllInternal,"DailyReport.Write","TaskDailyReportViewModel","report.task","projects/{projectId}/tasks/{taskId}/daily-report","PMT-244",ScreenImplementationState.Partial,"ProgressBoard.Views.Project.TaskDailyReportInputWindow"),
        Screen(50,"reports/mine",ShellRole.AllInternal,"DailyReport.ReadOwn","MyDailyReportsViewModel","report.mine","reports/mine","PMT-246",ScreenImplementationState.Partial,"ProgressBoard.Views.Project.MyDailyReportsWindow"),
        Screen(51,"reports/{reportId}/expenses/{expenseId}",ShellRole.AllInternal,"Expense.Write","ExpenseEditorViewModel","report.expense","reports/{reportId}/expenses/{expenseId}","PMT-247",ScreenImplementationState.Partial,"ProgressBoard.Views.Project.TaskExpenseEditorWindow"),
        Screen(52,"accounting/expenses",ShellRole.Administrator|ShellRole.Accounting,"Accounting.Read","AccountingExpenseListViewModel","accounting.expenses","accounting/expenses","PMT-248",ScreenImplementationState.Partial,"ProgressBoard.Views.Project.AccountingExpenseWindow"),
        Screen(53,"mobile/reports",ShellRole.AllInternal,"MobileReport.Write","MobileDailyReportViewModel","mobile.reports","mobile/reports","PMT-249",ScreenImplementationState.Partial,"ProgressBoard.Views.Project.MobileDailyReportWindow"),
        Screen(54,"projects/{projectId}/schedule/print-preview",ShellRole.AllInternal,"Print.Use","SchedulePrintPreviewViewModel","schedule.print-preview","projects/{projectId}/schedule/print-preview","PMT-250",ScreenImplementationState.Partial,"ProgressBoard.Views.Project.SchedulePrintPreviewWindow"),
        Screen(55,"calendar/month",ShellRole.AllInternal,"Calendar.Read","MonthlyCalendarViewModel","calendar.month","calendar/month","PMT-252",ScreenImplementationState.Partial,"ProgressBoard.CalendarView"),
        new("PROP-SCR-CAL-ENTRY","calendar/personal-entry",ShellRole.AllInternal,"PersonalSchedule.Write","PersonalScheduleEntryViewModel","calendar.personal-entry","calendar","PMT-251",ScreenImplementationState.Partial,["ProgressBoard.PersonalScheduleEntryWindow"])
    ];
    /// <summary>
    /// Groups values with the given comparer, ordinal when none is given, and returns the key of
    /// each group with more than one member, sorted. With a case-insensitive comparer the key is
    /// the first spelling seen, so Calendar, calendar, calendar reports Calendar once. Empty input
    /// gives an empty array.
    /// </summary>
    internal static string[] Dup(IEnumerable<string> v, IEqualityComparer<string>? c=null) => v.GroupBy(x=>x,c ?? StringComparer.Ordinal).Where(g=>g.Count()>1).Select(g=>g.Key).Order().ToArray();
    /// <summary>
    /// Formats id with at least three digits, so 7 becomes SCR-007 and 55 becomes SCR-055, and
    /// stores the params array as SurfaceTypes; a call with no surface names gets an empty list.
    /// </summary>
    internal static ScreenRegistration Screen(int id, string route, ShellRole roles, string cap, string vm, string state, string replacement, string test, ScreenImplementationState impl, params string[] surfaces) => new($"SCR-{id:000}",route,roles,cap,vm,state,replacement,test,impl,surfaces);
}
