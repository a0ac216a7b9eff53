/*
 * Sets up a fresh temp folder holding a copy of the repository's shop.json and the built
 * digiwtcp.exe. ShopServer serves that copy on a fixed local URL, and two ScaleStub listeners
 * start on loopback addresses. Dispose stops all of them and deletes the folder. OnUi runs
 * WinForms code on one shared STA thread, answers every other open form with OK, and blocks the
 * calling test until the action ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>The shop's server stand-in on its own copy of shop.json, two scale stand-ins, and a folder with digiwtcp.exe.</summary>
public class StandIns : IDisposable {
    public const string Url = "http://127.0.0.1:18085/";
    /// <summary>
    /// A GUID in N form makes the folder unique for each instance.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "digisync-tests-" + Guid.NewGuid().ToString("N"));
    public readonly ShopServer Server;
    public readonly ScaleStub[] Scales = { new ScaleStub("127.0.0.21"), new ScaleStub("127.0.0.22") };

    public StandIns() {
        Directory.CreateDirectory(Dir);
        // The repository root is four folders above the test binary folder.
        string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        File.Copy(Path.Combine(repo, "stubs/ShopServer/shop.json"), Path.Combine(Dir, "shop.json"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "digiwtcp.exe"), Path.Combine(Dir, "digiwtcp.exe"));
        Server = new ShopServer(Url, Path.Combine(Dir, "shop.json"));
        Server.Start();
        foreach (ScaleStub s in Scales) s.Start();
    }

    public void Dispose() {
        // Everything is stopped before the folder is deleted, since the server was given a file
        // inside it.
        Server.Stop();
        foreach (ScaleStub s in Scales) s.Stop();
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// This is created once on the UI thread, and every later OnUi call posts work to that thread
    /// through it.
    /// </summary>
    static Control ui;

    /// <summary>
    /// Shows the form on the tests' one UI thread, runs the action there and presses OK on every
    /// message box it opens meanwhile; returns the message boxes' captions.
    /// </summary>
    public static List<string> OnUi(Func<Form> makeForm, Func<Form, Task> action) {
        lock (typeof(StandIns)) {
            if (ui == null) {
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() => {
                    ui = new Control();
                    // Reading Handle creates the window handle on this thread, which BeginInvoke
                    // needs.
                    ui.Handle.ToString();
                    ready.Set();
                    // The message loop runs for the rest of the process, and the background flag
                    // still lets the process exit.
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
        }
        var captions = new List<string>();
        var done = new TaskCompletionSource<bool>();
        ui.BeginInvoke(new Action(async () => {
            Form form = makeForm();
            var answered = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate {
                // answered.Add is true only the first time a form is seen, so each form is
                // answered once. The list is copied because closing forms changes OpenForms.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && answered.Add(f)).ToList()) {
                    captions.Add(box.Text);
                    box.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            form.Show();
            // Awaits resume on the UI thread, and either success or the action's exception is
            // passed to done.
            try { await action(form); done.SetResult(true); } catch (Exception e) { done.SetException(e); }
            timer.Stop();
            form.Close();
        }));
        // Blocks the test thread until the action ends, and GetResult rethrows the action's own
        // exception rather than an AggregateException.
        done.Task.GetAwaiter().GetResult();
        return captions;
    }
}
