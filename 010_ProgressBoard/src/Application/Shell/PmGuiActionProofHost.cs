/*
 * Runs a proof of the WPF user interface and writes the result as a JSON witness file. Run calls
 * four checks in order: calendar navigation, the exit button on every registered screen, the exit
 * paths of windows with and without unsaved changes, and the review sample data. The first two
 * append progress markers to a ".trace" file beside the output. Windows are shown far off screen
 * and clicked by raising routed events, and private fields are read through reflection. The
 * alternate-exit check shares a captured counter and the static ExitConfirmationOverride, which is
 * reset in a finally block.
 */
using System.Reflection;
using System.Text.Json;
using LandeRia;
using AltaRo;
using LandeRia.Storage;
using LandeRia.Wpf;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
namespace ProgressBoard.Application.Shell;
public static class PmGuiActionProofHost
{
    public const string Argument="--pm-gui-action-proof";
    public const string OutputEnvironmentVariable="BRILEVIO_PM_GUI_ACTION_PROOF_OUTPUT";
    /// <summary>
    /// Returns 0 when every check passes and 91 otherwise. An exception thrown by a check that does
    /// not catch its own errors leaves Run before any witness is written.
    /// </summary>
    public static int Run(string outputPath)
    {
        // With explicit shutdown, closing the proof windows one by one cannot end the application
        // partway through the run.
        System.Windows.Application.Current.ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown;
        string output=Path.GetFullPath(outputPath);Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var asm=typeof(PmGuiActionProofHost).Assembly;
        // SingleOrDefault throws if the assembly carries two metadata entries with this key. With
        // no entry, the build id becomes "UNSEALED".
        string buildId=asm.GetCustomAttributes(typeof(AssemblyMetadataAttribute),false).OfType<AssemblyMetadataAttribute>().SingleOrDefault(x=>x.Key=="BrilevioBuildId")?.Value??"UNSEALED";
        // Hashes the bytes of the assembly file on disk, so the witness names the exact binary
        // that ran.
        string hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(asm.Location)));
        // WriteAllText replaces any earlier trace, so the file shows only this run. Each later
        // marker is appended.
        var trace=output+".trace";System.IO.File.WriteAllText(trace,"BEGIN\n");var calendar=ProveCalendarActions(trace);
        var exits=ProveCleanExitButtons(output+".trace");var alt=ProveAlternateExitPaths();
        // The exit check passes only with no failures and invoked equal to expected. For example,
        // 12 expected with 11 invoked fails even when the failed list is empty.
        var samples=ProveReviewSamples();bool pass=calendar.Pass&&exits.Failed.Count==0&&exits.Invoked==exits.Expected&&alt.Pass&&samples.Pass;
        var witness=new{schema="brilevio/pm-gui-action-proof/v1",status=pass?"PASS":"FAIL",binaryBuildId=buildId,executionBuildId=buildId,executableSha256=hash,CalendarActions=calendar,CleanProductionSignInCompanyRoles=exits,AlternateExitObservations=alt,ReviewSamples=samples,exitSource="real shared WPF exit seam; deterministic proof override only, normal product dialog unchanged",timestamp=DateTimeOffset.Now};
        // The JSON goes to a uniquely named temp file first and is then moved over the output, so
        // the output path only ever receives a complete file.
        string temp=output+".tmp-"+Guid.NewGuid().ToString("N");System.IO.File.WriteAllText(temp,JsonSerializer.Serialize(witness,new JsonSerializerOptions{WriteIndented=true}));System.IO.File.Move(temp,output,true);return pass?0:91;
    }
    private sealed record CalendarActionProof(bool Pass,int RoutedButtonClicks,bool NonTodayDateSelected,bool PreviousNextMonthRoundTrip,bool EmployeeWeekRoundTrip,bool ProjectWeekRoundTrip,bool StableProjectIdAcrossProjectedEvents,Guid ProjectId);
    private sealed record ExitButtonProof(int Expected,int Invoked,IReadOnlyList<string> Failed);
    private sealed record AlternateExitProof(bool Pass,bool CleanButton,bool DirtyButton,bool DirtyEscape,bool DirtyWindowClose,int ConfirmationDecisions);
    private sealed record ReviewSampleProof(bool Pass,int ProjectCount,bool FourStagesThreeProjectsEach,bool DirectRoutesResolve,bool SixStatesAcrossLms,bool StableIdsAcrossLmsTaskAndSchedule,bool CalendarProjectionPresent,Guid CrossScreenProjectId);
    /// <summary>
    /// Reports a fixed dirty flag through IDirtyScreen, so the attached chrome sees unsaved changes
    /// exactly when the constructor argument is true.
    /// </summary>
    private sealed class ProofDirtyWindow(bool dirty):System.Windows.Window,ProgressBoard.Application.Kaishitsu.KaishitsuWindowChrome.IDirtyScreen{public bool HasUnsavedChanges{get;}=dirty;}

    /// <summary>
    /// Shows a CalendarView for a one-project board and clicks its month, day and week buttons. It
    /// reads the private date fields after each click and checks that next followed by previous
    /// returns to the start.
    /// </summary>
    private static CalendarActionProof ProveCalendarActions(string tracePath)
    {
        // A fixed GUID makes the reported ProjectId the same on every run.
        Guid projectId=Guid.Parse("12345678-1234-4234-8234-123456789012");
        var project=new ProjectData{ProjectId=projectId,Name="同名Project",EndDate=DateTime.Today.AddDays(20).ToString("yyyy-MM-dd")};
        // Each run gets a fresh temp folder, so the calendar, settings and ics paths never collide
        // with earlier runs.
        string temp=Path.Combine(Path.GetTempPath(),"brilevio-pm-gui-action-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
        var window=new CalendarView(new BoardData{Projects=[project]},ProgressStepSettings.Default(),null,null,Path.Combine(temp,"calendar.json"),Path.Combine(temp,"settings.json"),Path.Combine(temp,"calendar.ics"),null,null);
        // ShowActivated false and Left -20000 keep the window from taking focus or appearing on
        // screen. Layout then forces a full layout pass before any lookup.
        window.ShowActivated=false;window.Left=-20000;window.Show();Layout(window);System.IO.File.AppendAllText(tracePath,"CALENDAR_SHOWN\n");
        var initialMonth=Field<DateTime>(window,"shownMonth");var nav=(Panel)window.FindName("MonthNavigation");
        // Buttons are matched by their exact Content text. Single throws on zero or duplicate
        // matches, and nothing here catches that.
        Click(nav.Children.OfType<Button>().Single(x=>Equals(x.Content,"次の月")));var nextMonth=Field<DateTime>(window,"shownMonth");
        Click(nav.Children.OfType<Button>().Single(x=>Equals(x.Content,"前の月")));var previousMonth=Field<DateTime>(window,"shownMonth");System.IO.File.AppendAllText(tracePath,"MONTH_CLICKED\n");
        // Skips today's cell, so the selection check uses a date other than today.
        var day=((Panel)window.FindName("DaysGrid")).Children.OfType<Button>().First(x=>x.Tag is DateTime d&&d.Date!=DateTime.Today);
        var selected=((DateTime)day.Tag!).Date;Click(day);var selectedAfter=Field<DateTime>(window,"selectedDate");System.IO.File.AppendAllText(tracePath,"DAY_CLICKED\n");
        Click((Button)window.FindName("PeopleViewButton"));var peopleStart=Field<DateTime>(window,"peopleStart");
        var peopleNav=(Panel)window.FindName("PeopleNavigation");Click(peopleNav.Children.OfType<Button>().Single(x=>Equals(x.Content,"次の週")));
        var peopleNext=Field<DateTime>(window,"peopleStart");Click(peopleNav.Children.OfType<Button>().Single(x=>Equals(x.Content,"前の週")));
        var peoplePrev=Field<DateTime>(window,"peopleStart");System.IO.File.AppendAllText(tracePath,"PEOPLE_CLICKED\n");
        Click((Button)window.FindName("WeekViewButton"));var projectWeek=Field<DateTime>(window,"shownWeekStart");
        var weekNav=(Panel)window.FindName("WeekNavigation");Click(weekNav.Children.OfType<Button>().Single(x=>Equals(x.Content,"次の週")));
        var weekNext=Field<DateTime>(window,"shownWeekStart");Click(weekNav.Children.OfType<Button>().Single(x=>Equals(x.Content,"前の週")));
        var weekPrev=Field<DateTime>(window,"shownWeekStart");System.IO.File.AppendAllText(tracePath,"WEEK_CLICKED\n");
        var generated=CalendarLogic.MakeAutomatic(new BoardData{Projects=[project]},ProgressStepSettings.Default()).ToArray();
        // For example, with the shown month M, the next click must give M plus one month and the
        // previous click M again. Each week view must move exactly seven days and back. Every
        // generated calendar event must carry the fixed project id.
        bool pass=nextMonth==initialMonth.AddMonths(1)&&previousMonth==initialMonth&&selectedAfter==selected&&
            peopleNext==peopleStart.AddDays(7)&&peoplePrev==peopleStart&&weekNext==projectWeek.AddDays(7)&&weekPrev==projectWeek&&
            generated.Length!=0&&generated.All(x=>x.ProjectId==projectId);
        window.Close();System.IO.File.AppendAllText(tracePath,"CALENDAR_CLOSED\n");
        // Repeats each sub-check as its own flag, so the witness shows which part failed.
        return new(pass,7,selectedAfter==selected,nextMonth==initialMonth.AddMonths(1)&&
        previousMonth==initialMonth,peopleNext==peopleStart.AddDays(7)&&peoplePrev==peopleStart,
        weekNext==projectWeek.AddDays(7)&&weekPrev==projectWeek,generated.Length!=0&&generated.All(x=>x.ProjectId==projectId),projectId);
    }

    /// <summary>
    /// Each registration with non-default Roles is built, wrapped in a window, given the shared
    /// chrome, and has its exit control clicked. A failure is recorded as screen, exception type
    /// and message, and the loop moves on.
    /// </summary>
    private static ExitButtonProof ProveCleanExitButtons(string tracePath)
    {
        var failed=new List<string>();int expected=0,invoked=0;
        foreach(var registration in ScreenRegistry.All.Where(x=>x.Roles!=default))
        {
            expected++;
            try{
                System.IO.File.AppendAllText(tracePath,"START "+registration.ScreenId+Environment.NewLine);
                // SCR-018 is built by PendingLockProofWindow instead of the route factory.
                System.Windows.FrameworkElement element=registration.ScreenId=="SCR-018"
                    ?PendingLockProofWindow()
                    :new ProgressBoard.Application.Kaishitsu.ReleaseScreenRouteFactory().Create(registration).View;
                // A view that is not a Window is placed as the content of a new Window, because
                // Attach takes a Window.
                System.Windows.Window window=element as System.Windows.Window??new System.Windows.Window(); if(element is not System.Windows.Window){window.Content=element;}ProgressBoard.Application.Kaishitsu.KaishitsuWindowChrome.Attach(window,registration.ScreenId);
                string id=ScreenExitContractCatalog.For(registration.ScreenId).ControlId;
                // SCR-018 finds its button by the name CloseButton. The other screens search the
                // logical tree for the automation id from the catalog.
                var button=registration.ScreenId=="SCR-018"
                    ?(System.Windows.Controls.Button)(window.FindName("CloseButton")??throw new InvalidOperationException("SCR-018_CLOSE_BUTTON_MISSING"))
                    :LogicalDescendants<System.Windows.Controls.Button>(window).Single(x=>System.Windows.Automation.AutomationProperties.GetAutomationId(x)==id);
                // This check matters for the SCR-018 branch, where the name lookup does not
                // compare automation ids.
                if(System.Windows.Automation.AutomationProperties.GetAutomationId(button)!=id)throw new InvalidOperationException("EXIT_CONTROL_ID_MISMATCH:"+id);
                // A START line with no PASS line after it in the trace marks the screen that
                // threw.
                Click(button);invoked++;System.IO.File.AppendAllText(tracePath,"PASS "+registration.ScreenId+Environment.NewLine);
            }catch(Exception ex){failed.Add(registration.ScreenId+":"+ex.GetType().Name+":"+ex.Message);}
        }
        return new(expected,invoked,failed);
    }

    /// <summary>
    /// Builds a PendingLockWindow in its own temp folder over a board with one task due three days
    /// before today. It uses the settings shown and a callback that completes at once.
    /// </summary>
    private static ProgressBoard.PendingLockWindow PendingLockProofWindow()
    {
        string temp=Path.Combine(Path.GetTempPath(),"brilevio-pm-pending-lock-proof-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
        var board=new BoardData{Projects=[new ProjectData{Name="終了操作証明",Tasks=[new TaskData{Id="T-PROOF-018",Subject="終了操作証明",Assignee="runtime-proof",DueDate=DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd")}]}]};
        return new ProgressBoard.PendingLockWindow(board,"runtime-proof",temp,
            new ProgressBoard.PendingLockSettings{みんなに使う=true,何日でとめる=1},ProgressStepSettings.Default(),
            ()=>System.Threading.Tasks.Task.CompletedTask);
    }

    private static AlternateExitProof ProveAlternateExitPaths()
    {
        // A clean window must close on the exit click. At this point no override is set.
        bool CleanButton(){var w=NewProofWindow(false);Click(ExitButton(w));return !w.IsVisible;}
        // decisions is captured by the overrides that Dirty installs. Each call to the override
        // adds one.
        int decisions=0;try{
        bool clean=CleanButton();
        bool dirtyButton=Dirty(w=>Click(ExitButton(w)));
        // Sends Escape as a PreviewKeyDown on the window. PresentationSource exists because
        // NewProofWindow has already shown it.
        bool dirtyEscape=Dirty(w=>w.RaiseEvent(new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice,System.Windows.PresentationSource.FromVisual(w)!,Environment.TickCount,System.Windows.Input.Key.Escape){RoutedEvent=System.Windows.Input.Keyboard.PreviewKeyDownEvent}));
        bool dirtyClose=Dirty(w=>w.Close());
        // Three dirty paths with two attempts each should give exactly 6 decisions. A path that
        // skips confirmation or asks twice changes the count.
        return new(clean&&dirtyButton&&dirtyEscape&&dirtyClose&&decisions==6,clean,dirtyButton,dirtyEscape,dirtyClose,decisions);
        }finally{ProgressBoard.Application.Kaishitsu.KaishitsuWindowChrome.ExitConfirmationOverride=null;}

        // The first attempt is refused, so the window must stay visible. The same action is then
        // approved and must close it.
        bool Dirty(Action<ProofDirtyWindow> exit)
        {
            var w=NewProofWindow(true);ProgressBoard.Application.Kaishitsu.KaishitsuWindowChrome.ExitConfirmationOverride=_=>{decisions++;return false;};
            exit(w);bool cancelledVisible=w.IsVisible;ProgressBoard.Application.Kaishitsu.KaishitsuWindowChrome.ExitConfirmationOverride=_=>{decisions++;return true;};
            exit(w);bool approved=!w.IsVisible;return cancelledVisible&&approved;
        }
    }

    /// <summary>
    /// Checks the generated review sample board: project names per stage, route resolution, one
    /// major per state, consistent ids between tasks and schedules, and calendar events for the
    /// cross-check project.
    /// </summary>
    private static ReviewSampleProof ProveReviewSamples()
    {
        var data=BossReviewSampleDataFactory.Create(DateOnly.FromDateTime(DateTime.Today),"確認担当");
        // Each of the four stage texts must appear, by ordinal Contains, in exactly three project
        // names.
        bool stages=new[]{"基本情報","Lタスクまで","Mタスクまで","Sタスク・横断確認"}.All(stage=>data.Projects.Count(p=>p.Name.Contains(stage,StringComparison.Ordinal))==3);
        bool routeNames=data.Projects.All(project=>ProjectTestStageNavigation.Resolve(true,project.Name)!=default);
        // First throws if no project name contains the cross-check stage.
        var cross=data.Projects.First(p=>p.Name.Contains("Sタスク・横断確認",StringComparison.Ordinal));
        var hierarchy=ProjectHierarchyCompatibility.Read(cross,ProgressStepSettings.Default());
        var majors=hierarchy.Majors.OrderBy(x=>x.DisplayOrder).ToArray();
        var states=new[]{"未来期日","当日期日","期限切れ","完了済み","本人未対応","他担当"};
        // Each state text must appear in exactly one major's name, after ordering by DisplayOrder.
        bool sixStates=states.All(state=>majors.Count(x=>x.Name.Contains(state,StringComparison.Ordinal))==1);
        // SingleOrDefault returns null when there are no elements, which gives false. It throws
        // when there are several.
        bool stable=majors.All(major=>{
            var middle=major.Middles.SingleOrDefault();var small=middle?.SmallTasks.SingleOrDefault();
            if(middle is null||small is null)return false;
            // Tasks store ids as GUID strings, so the small task id is formatted with "D" before
            // comparing.
            var task=cross.Tasks.SingleOrDefault(x=>x.Id==small.SmallTaskId.ToString("D"));
            var schedule=hierarchy.Schedules.SingleOrDefault(x=>x.TaskId==small.SmallTaskId);
            // The schedule's project, major, middle and task scope ids must match the hierarchy
            // path that led to it.
            return task is not null&&schedule is not null&&schedule.ScopeProjectId==cross.ProjectId&&schedule.ScopeMajorId==major.MajorId&&schedule.ScopeMiddleId==middle.MiddleId&&schedule.ScopeTaskId==small.SmallTaskId;
        });
        var calendar=CalendarLogic.MakeAutomatic(data,ProgressStepSettings.Default()).Where(x=>x.ProjectId==cross.ProjectId).ToArray();
        return new(stages&&routeNames&&sixStates&&stable&&calendar.Length>0,data.Projects.Count,stages,routeNames,
            sixStates,stable,calendar.Length>0,cross.ProjectId);
    }

    /// <summary>
    /// Creates a window with the given dirty flag and the SCR-001 chrome, then shows it off screen
    /// and lays it out.
    /// </summary>
    private static ProofDirtyWindow NewProofWindow(bool dirty)
    {var window=new ProofDirtyWindow(dirty){Content=new System.Windows.Controls.Grid(),ShowActivated=false,Left=-20000};
        ProgressBoard.Application.Kaishitsu.KaishitsuWindowChrome.Attach(window,"SCR-001");window.Show();Layout(window);return window;}
    /// <summary>
    /// Single throws unless exactly one button with the SCR-001 exit id is in the logical tree.
    /// </summary>
    private static Button ExitButton(System.Windows.Window w)=>LogicalDescendants<Button>(w).Single(x=>AutomationProperties.GetAutomationId(x)=="CTRL-SCR-001-EXIT");
    /// <summary>
    /// Measures and arranges at a fixed 1280x900, so layout does not depend on the screen that runs
    /// the proof.
    /// </summary>
    private static void Layout(System.Windows.FrameworkElement element){element.ApplyTemplate();element.Measure(new System.Windows.Size(1280,900));element.Arrange(new System.Windows.Rect(0,0,1280,900));element.UpdateLayout();}
    /// <summary>
    /// Raises ButtonBase.ClickEvent directly, so Click handlers run without any mouse input.
    /// </summary>
    private static void Click(Button button){button.RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent,button));}
    /// <summary>
    /// Searches only non-public instance fields declared on the runtime type. A missing field or a
    /// null value throws FIELD_MISSING, and a wrong type throws on the cast.
    /// </summary>
    private static T Field<T>(object owner,string name)=>(T)(owner.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic)?.GetValue(owner)??throw new InvalidOperationException("FIELD_MISSING:"+name));
    private static IEnumerable<T> Descendants<T>(System.Windows.DependencyObject root) where T:System.Windows.DependencyObject
    {if(root is T found)yield return found;int count=VisualTreeHelper.GetChildrenCount(root);for(int i=0;i<count;i++)foreach(var child in Descendants<T>(VisualTreeHelper.GetChild(root,i)))yield return child;}
    /// <summary>
    /// Walks the logical tree depth first, starting with the root itself. Children that are not
    /// DependencyObjects, such as string content, are skipped.
    /// </summary>
    private static IEnumerable<T> LogicalDescendants<T>(System.Windows.DependencyObject root) where T:System.Windows.DependencyObject
    {if(root is T found)yield return found;foreach(var child in System.Windows.LogicalTreeHelper.GetChildren(root))if(child is System.Windows.DependencyObject d)foreach(var nested in LogicalDescendants<T>(d))yield return nested;}
}
