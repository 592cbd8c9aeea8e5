/*
 * Tests that drive the plug-in's conversion dialog through the stub host as a user would. Each
 * test copies data files into a fresh folder and opens the drawing with Host.Open, then Run calls
 * the LISP entry through Host.Call. While that call waits in the plug-in's modal dialog, per-step
 * WinForms timers act on whichever form is on top. Steps built with On record the last
 * ConvLinesDialog they saw in m_dialog, so assertions made after Run returns can still read its
 * controls. The ACAD and MONO_HELP_VIEWER environment variables are process-wide, so each test
 * sets the ones it relies on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using ConvertLineTypes;
using Xunit;

// Each test opens a drawing in the stand-in host and types (CN_ConvLines); the dialogs are answered as a user would, by the steps of Run.
public class ConvLinesDialogTests
{
    /// <summary>
    /// Source of the drawing and reference files; the help folder used by the help test sits under
    /// the same base directory.
    /// </summary>
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own drawing folder.
    /// </summary>
    private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private Database m_database;
    /// <summary>
    /// Set by On each time a step acts on a ConvLinesDialog.
    /// </summary>
    private ConvLinesDialog m_dialog;

    // A new drawing folder with data/drawing.lin and the given files of data/, opened in the host; the support path is empty.
    private void Open(params string[] files)
    {
        Directory.CreateDirectory(this.m_folder);
        foreach (string file in files.Concat(new string[] { "drawing.lin" }))
            File.Copy(Path.Combine(Data, file), Path.Combine(this.m_folder, file));
        // The environment is shared by all tests, so a value left by an earlier test is cleared
        // here; FindFile then searches only the drawing folder.
        Environment.SetEnvironmentVariable("ACAD", null);
        // Host.Open also makes this drawing the active document and the working database, which
        // Host.Call and the stub's Invoke read.
        this.m_database = Host.Open(Path.Combine(this.m_folder, "drawing.lin"));
    }

    // Calls (CN_ConvLines) as the host does. Each step acts on the topmost visible form once the one before it has acted (false: not yet),
    // and not on a form handed to a step that is still running (waiting in the dialog that it opened, or for it to unwind);
    // each from a timer of its own, as a Mono timer does not tick again while its handler waits in a modal dialog.
    private ResultBuffer Run(params Func<Form, bool>[] steps)
    {
        // next is the index of the only step allowed to act; handed holds the forms given to steps
        // still running; failure keeps only the first exception.
        int next = 0;
        List<Form> handed = new List<Form>();
        Exception failure = null;
        List<System.Windows.Forms.Timer> timers = new List<System.Windows.Forms.Timer>();
        // Closing the open forms, latest first, unwinds any nested modal dialogs so that Host.Call
        // returns and the failure can be thrown.
        Action<Exception> fail = ex =>
        {
            failure = failure ?? ex;
            foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                form.Close();
        };
        ThreadExceptionEventHandler onError = (sender, e) => fail(e.Exception);
        // The loop runs one past the last step; that extra timer is a watchdog.
        for (int index = 0; index <= steps.Length; index++)
        {
            // Copied so that each closure keeps its own step number rather than the shared loop
            // variable.
            int step = index;
            // With two steps, timers 0 and 1 tick every 50 ms and timer 2 fails the run after 30
            // s, naming the step that never acted.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = step == steps.Length ? 30000 : 50 };
            timer.Tick += (sender, e) =>
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (step == steps.Length)
                    fail(new TimeoutException("étape " + next + " jamais franchie"));
                else if (next == step && top != null && !handed.Contains(top))
                {
                    // Raised before the step runs: if the step opens a modal dialog, its handler
                    // blocks in there, and the next step's timer must already see its turn. For
                    // example, clicking cmdGetFile blocks step 0 while step 1 answers the file
                    // dialog.
                    next++;
                    handed.Add(top);
                    try
                    {
                        // A step that returns false hands its turn back, so it is retried on a
                        // later tick.
                        if (!steps[step](top))
                            next = step;
                    }
                    catch (Exception ex)
                    {
                        fail(ex);
                    }
                    // Once the step returns, the form can be handed to a later step again.
                    handed.Remove(top);
                }
            };
            timer.Start();
            timers.Add(timer);
        }
        // Exceptions raised in WinForms event handlers, such as painting the list, arrive here and
        // end the run as failures.
        Application.ThreadException += onError;
        try
        {
            // This returns only when the plug-in's dialog closes; every step acts inside this
            // call.
            ResultBuffer result = Host.Call(typeof(ConvLinesDialog).Assembly.Location, "CN_ConvLines");
            if (failure != null)
                throw failure;
            // If the dialog closed early, next stays below the number of steps and the test fails
            // here.
            Assert.Equal(steps.Length, next);
            return result;
        }
        finally
        {
            Application.ThreadException -= onError;
            // Disposing the timers keeps them, the watchdog above all, from ticking in the message
            // loops of later tests.
            timers.ForEach(t => t.Dispose());
        }
    }

    /// <summary>
    /// Wraps an action so that it runs only on a form of type T; any other form returns false, so
    /// Run waits and retries.
    /// </summary>
    private Func<Form, bool> On<T>(Action<T> act) where T : Form
    {
        return form =>
        {
            if (!(form is T))
                return false;
            // A form of another type leaves m_dialog as it was.
            this.m_dialog = form as ConvLinesDialog ?? this.m_dialog;
            act((T)form);
            return true;
        };
    }

    private static T Find<T>(Control form, string name) where T : Control
    {
        // Searches nested controls as well; a missing name throws IndexOutOfRangeException.
        return (T)form.Controls.Find(name, true)[0];
    }

    private Func<Form, bool> Click<T>(string button) where T : Form
    {
        return this.On<T>(f => Find<Button>(f, button).PerformClick());
    }

    // Selects a linetype of the drawing, which opens GetLineTypeDialog.
    private Func<Form, bool> Select(string lineType)
    {
        return this.On<ConvLinesDialog>(f =>
        {
            ListView list = Find<ListView>(f, "lstLTypes");
            // Clearing first leaves only the wanted item selected; First throws if the drawing has
            // no such linetype.
            list.SelectedItems.Clear();
            list.Items.Cast<ListViewItem>().First(i => i.Text == lineType).Selected = true;
        });
    }

    // Picks a reference linetype in GetLineTypeDialog (none: null), then OK.
    private Func<Form, bool> Pick(string lineType)
    {
        return this.On<GetLineTypeDialog>(f =>
        {
            // Every item's selection is set, so null matches none and leaves nothing selected.
            foreach (ListViewItem item in Find<ListView>(f, "lstLtypes").Items)
                item.Selected = item.Text == lineType;
            Find<Button>(f, "cmdOk").PerformClick();
        });
    }

    // Types a file's name in Mono's open or save dialog (its active control) and presses Open or Save.
    private static Func<Form, bool> AnswerFile(string path)
    {
        return form =>
        {
            // Returns false until the file dialog is up with its name box active.
            if (!(form.ActiveControl is ComboBox))
                return false;
            form.ActiveControl.Text = path;
            // Matches the buttons by their English captions.
            form.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            return true;
        };
    }

    private static bool CloseMessageBox(Form form)
    {
        // Returns false on any other form, so Run waits until the message box appears.
        if (!form.GetType().FullName.StartsWith("System.Windows.Forms.MessageBox"))
            return false;
        form.Close();
        return true;
    }

    // Each linetype of the list as name:icon:conversion.
    private string[] Rows()
    {
        // SubItems[3] holds the conversion, so an unconverted OLD_CENTER with icon 0 reads
        // "OLD_CENTER:0:".
        return Find<ListView>(this.m_dialog, "lstLTypes").Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.ImageIndex + ":" + i.SubItems[3].Text).ToArray();
    }

    [Fact]
    public void Start_ListsTheDrawingLinetypesAgainstTheReferenceFile()
    {
        // acadiso.lin is placed in the drawing folder, where FindFile looks first.
        this.Open("acadiso.lin");
        // The second step waits for a repaint of the list, whose previews a fault would raise through ThreadException.
        ResultBuffer result = this.Run(this.On<ConvLinesDialog>(f => Find<ListView>(f, "lstLTypes").Invalidate()), this.Click<ConvLinesDialog>("cmdCancel"));
        Assert.NotNull(result);
        Assert.Equal(Path.Combine(this.m_folder, "acadiso.lin"), Find<Label>(this.m_dialog, "lblFile").Text);
        // XREF|DASHED, which the drawing also holds (see the conversion test), is not listed.
        Assert.Equal(new string[] { "DASHED:1:", "OLD_CENTER:0:", "OLD_HIDDEN:0:" }, this.Rows());
        // Items[1] is OLD_CENTER; column 2 shows its description from the drawing.
        Assert.Equal("Old center ____ _ ____ _ ____ _ ____", Find<ListView>(this.m_dialog, "lstLTypes").Items[1].SubItems[2].Text);
    }

    [Fact]
    public void Start_TakesTheFirstReferenceNameFoundOnTheSupportPath_AndStopsWhenNeitherIsFound()
    {
        this.Open("acadiso.lin");
        string support = Path.Combine(this.m_folder, "support");
        Directory.CreateDirectory(support);
        // The folder that does not exist comes first on the support path. LanlaVan_iso.lin is
        // still chosen over the acadiso.lin in the drawing folder, so that name is looked for
        // first.
        File.Copy(Path.Combine(Data, "drawing.lin"), Path.Combine(support, "LanlaVan_iso.lin"));
        Environment.SetEnvironmentVariable("ACAD", "/nonexistent" + Path.PathSeparator + support);
        this.Run(this.Click<ConvLinesDialog>("cmdCancel"));
        Assert.Equal(Path.Combine(support, "LanlaVan_iso.lin"), Find<Label>(this.m_dialog, "lblFile").Text);
        // With drawing.lin as the reference, every row gets icon 1.
        Assert.Equal(new string[] { "DASHED:1:", "OLD_CENTER:1:", "OLD_HIDDEN:1:" }, this.Rows());

        Environment.SetEnvironmentVariable("ACAD", null);
        File.Delete(Path.Combine(this.m_folder, "acadiso.lin"));
        // With neither reference file found, a message box is shown and the call returns nil.
        Assert.Null(this.Run(CloseMessageBox));
    }

    [Fact]
    public void ChooseReplacement_OkWithOneSetsTheConversion_OkWithNoneClearsIt()
    {
        this.Open("acadiso.lin");
        string[] chosen = null;
        bool browseEnabled = true;
        // The rows are captured mid-run, between the two choices, since afterwards only the final
        // state is left.
        this.Run(this.Select("OLD_CENTER"), this.Pick("CENTER"), this.On<ConvLinesDialog>(f =>
        {
            chosen = this.Rows();
            browseEnabled = Find<Button>(f, "cmdGetFile").Enabled;
        }), this.Select("OLD_CENTER"), this.Pick(null), this.Click<ConvLinesDialog>("cmdCancel"));
        Assert.Equal(new string[] { "DASHED:1:", "OLD_CENTER:0:CENTER", "OLD_HIDDEN:0:" }, chosen);
        // Browse is disabled as soon as one conversion is set.
        Assert.False(browseEnabled);
        Assert.Equal(new string[] { "DASHED:1:", "OLD_CENTER:0:", "OLD_HIDDEN:0:" }, this.Rows());
    }

    [Fact]
    public void Browse_RedrawsTheListAgainstAnotherReferenceFile()
    {
        this.Open("acadiso.lin");
        string other = Path.Combine(this.m_folder, "drawing.lin");
        // cmdGetFile opens the open-file dialog, which AnswerFile fills in.
        this.Run(this.Click<ConvLinesDialog>("cmdGetFile"), AnswerFile(other), this.Click<ConvLinesDialog>("cmdCancel"));
        Assert.Equal(other, Find<Label>(this.m_dialog, "lblFile").Text);
        Assert.Equal(new string[] { "DASHED:1:", "OLD_CENTER:1:", "OLD_HIDDEN:1:" }, this.Rows());
    }

    [Fact]
    public void ImportThenExport_KeepsOnlyPairsOfKnownLinetypes_LocksBrowse_InTheDrawingFolderByDefault()
    {
        this.Open("acadiso.lin");
        string import = Path.Combine(this.m_folder, "in.cvtl");
        // Only two lines survive: "sans virgule" has no comma, and each line naming INCONNU has a
        // linetype known to neither side.
        File.WriteAllLines(import, new string[] { "OLD_CENTER,CENTER", "sans virgule", "OLD_HIDDEN,INCONNU", "INCONNU,HIDDEN", "DASHED,HIDDEN" });
        this.Run(this.Click<ConvLinesDialog>("cmdImport"), AnswerFile(import), this.Click<ConvLinesDialog>("cmdExport"), AnswerFile("out.cvtl"), this.Click<ConvLinesDialog>("cmdCancel"));
        Assert.Equal(new string[] { "DASHED:1:HIDDEN", "OLD_CENTER:0:CENTER", "OLD_HIDDEN:0:" }, this.Rows());
        Assert.False(Find<Button>(this.m_dialog, "cmdGetFile").Enabled);
        // The bare name "out.cvtl" is saved in the drawing folder, and pairs keep their row order.
        Assert.Equal(new string[] { "OLD_CENTER,CENTER", "DASHED,HIDDEN" }, File.ReadAllLines(Path.Combine(this.m_folder, "out.cvtl")));
    }

    [Fact]
    public void Convert_GivesLayersAndObjectsTheNewLinetypes_ForcesThenMultipliesTheScale()
    {
        this.Open("acadiso.lin");
        // No Commit is needed: the stub's transaction keeps changes on Dispose, so every line
        // starts at scale 3.
        using (Transaction transaction = this.m_database.TransactionManager.StartTransaction())
        {
            BlockTable blockTable = (BlockTable)transaction.GetObject(this.m_database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId entityId in (BlockTableRecord)transaction.GetObject(blockTable["*Model_Space"], OpenMode.ForRead))
                ((Entity)transaction.GetObject(entityId, OpenMode.ForWrite)).LinetypeScale = 3.0;
        }
        // The last step runs Convert, which closes the dialog, so no Cancel step follows.
        this.Run(this.Select("OLD_CENTER"), this.Pick("CENTER"), this.Select("OLD_HIDDEN"), this.Pick("HIDDEN"), this.On<ConvLinesDialog>(f =>
        {
            Find<CheckBox>(f, "chkScale").Checked = true;
            Find<TextBox>(f, "txtScale").Text = "2";
            Find<Button>(f, "cmdConvert").PerformClick();
        }));
        string[] drawing = Host.Print(this.m_database).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
        // These descriptions come from acadiso.lin through the stub's gc:ReplaceLineType.
        Assert.Contains("Type de ligne CENTER : Center ____ _ ____ _ ____ _ ____ _ ____ _ ____", drawing);
        Assert.Contains("Type de ligne HIDDEN : Hidden __ __ __ __ __ __ __ __ __ __ __ __ __ __", drawing);
        // The XREF|DASHED layer keeps its linetype.
        Assert.Equal(new string[] { "Calque DASHED : DASHED", "Calque OLD_CENTER : CENTER", "Calque OLD_HIDDEN : HIDDEN", "Calque XREF|DASHED : XREF|DASHED" }, drawing.Where(l => l.StartsWith("Calque")));
        // Every line ends at the typed scale 2 rather than 3, including lines whose linetype was
        // not converted.
        Assert.Equal(new string[] { "Line sur DASHED : DASHED, échelle 2", "Line sur OLD_CENTER : CENTER, échelle 2", "Line sur OLD_HIDDEN : HIDDEN, échelle 2", "Line sur XREF|DASHED : XREF|DASHED, échelle 2" }, drawing.Where(l => l.StartsWith("Line")));
    }

    [Theory]
    [InlineData("abc")]
    [InlineData("0")]
    public void Convert_RefusesAScaleThatIsNotAPositiveNumber_AndStaysOpen(string scale)
    {
        this.Open("acadiso.lin");
        // The printed drawing is kept so the final check can prove that nothing changed.
        string before = Host.Print(this.m_database);
        this.Run(this.Select("OLD_CENTER"), this.Pick("CENTER"), this.On<ConvLinesDialog>(f =>
        {
            Find<TextBox>(f, "txtScale").Text = scale;
            Find<Button>(f, "cmdConvert").PerformClick();
        }), CloseMessageBox, this.Click<ConvLinesDialog>("cmdCancel"));
        Assert.Equal(before, Host.Print(this.m_database));
    }

    [Fact]
    public void Help_HandsTheHelpFileOnTheSupportPathToTheViewer_ElseAlerts()
    {
        this.Open("acadiso.lin");
        string viewer = Path.Combine(this.m_folder, "viewer");
        string given = Path.Combine(this.m_folder, "given");
        // The script writes its arguments to a .part file and then renames it, so the wait below
        // never reads a half-written file.
        File.WriteAllText(viewer, "#!/bin/sh\necho \"$@\" > '" + given + ".part' && mv '" + given + ".part' '" + given + "'\n");
        // Making the script executable needs a Unix-like system.
        Process.Start("chmod", "+x " + viewer).WaitForExit();
        Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
        Environment.SetEnvironmentVariable("ACAD", Path.Combine(AppContext.BaseDirectory, "help"));
        this.Run(this.Click<ConvLinesDialog>("cmdHelp"), this.Click<ConvLinesDialog>("cmdCancel"));
        // Waits up to 100 × 100 ms, that is 10 s, for the viewer to run.
        for (int wait = 0; wait < 100 && !File.Exists(given); wait++)
            Thread.Sleep(100);
        // The help file is found through ACAD, set above to the help folder.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "help", "ConvLines_18.chm"), File.ReadAllText(given).Trim());

        File.Delete(given);
        Environment.SetEnvironmentVariable("ACAD", null);
        // Without a support path the help file is not found, and a message box replaces the
        // viewer.
        this.Run(this.Click<ConvLinesDialog>("cmdHelp"), CloseMessageBox, this.Click<ConvLinesDialog>("cmdCancel"));
        Assert.False(File.Exists(given));
    }
}
