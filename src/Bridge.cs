/*
 * Dispatches each JSON command from the page to one job and answers it with the same id. Handle
 * runs the cheap checks on the calling thread: it parses the message, rejects one that has no cmd,
 * and sends any command outside Open through Auth.Check. Only then does it queue the work. On the
 * worker thread, Run picks the job by the command name and returns its data. Any exception from
 * Run becomes a failed reply that carries the exception's message. Every reply, good or failed,
 * leaves through form.Post.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garrinia
{
    /// <summary>
    /// Une la página con el resto del programa: cada mensaje {id, cmd, ...} recibe
    /// {id, ok:true, data} o {id, ok:false, error}.
    /// </summary>
    internal static class Bridge
    {
        /// <summary>
        /// Commands that run without a session: everything else passes Auth.Check first.
        /// </summary>
        static readonly HashSet<string> Open = new HashSet<string> { "app", "login", "logout", "copy", "paste", "drag", "window" };

        /// <summary>
        /// Runs on the UI thread: parses and checks the gate here, then does the work on a worker
        /// thread; Post and the form's pickers marshal back to the UI thread themselves.
        /// </summary>
        public static void Handle(MainForm form, string json)
        {
            Dictionary<string, object> msg = Js.Obj(json);
            // The id goes back as whatever JSON value the page sent, or null when the message has
            // none.
            object id = msg.ContainsKey("id") ? msg["id"] : null;
            string cmd = Js.GetS(msg, "cmd", "");
            // A missing or empty cmd fails at once, before the gate, and the reply carries no auth
            // field.
            if (cmd.Length == 0) { form.Post(Fail(id, "Mensaje no válido.", null)); return; }
            string error;
            // A gate refusal adds auth false to the reply. Every other failure passes null to
            // Fail, so the page can tell a missing session apart from a failed job.
            if (!Open.Contains(cmd) && !Auth.Check(out error)) { form.Post(Fail(id, error, false)); return; }
            // The delegate captures id, cmd and msg. Each queued job therefore answers with its
            // own message's id, even when several run at the same time.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    object data = Run(form, cmd, msg);
                    form.Post(Js.Str(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "data", data } }));
                }
                catch (Exception ex)
                {
                    // The log entry names the command and keeps the whole exception; the page only
                    // receives ex.Message.
                    Log.Error("Bridge " + cmd, ex);
                    form.Post(Fail(id, ex.Message, null));
                }
            });
        }

        static string Fail(object id, string error, object auth)
        {
            Dictionary<string, object> reply = new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", error } };
            // auth is false from the gate and null from every other caller, and only a non-null
            // value adds the key.
            if (auth != null) reply["auth"] = auth;
            return Js.Str(reply);
        }

        /// <summary>
        /// One job per command; returns the reply's data. A refused job throws with its message.
        /// </summary>
        internal static object Run(MainForm form, string cmd, Dictionary<string, object> m)
        {
            string error;
            switch (cmd)
            {
                case "app":
                    // This job needs no session. With no current license, logged is false and
                    // license is null, and lastUser is empty when StateStore.Load finds no saved
                    // state.
                    License cur = Auth.Current;
                    SessionState st = StateStore.Load();
                    return new Dictionary<string, object>
                    {
                        { "name", AppInfo.Name }, { "version", AppInfo.Version }, { "build", AppInfo.Build },
                        { "hwid", Hwid.Value }, { "logged", cur != null }, { "lastUser", st != null ? st.User : "" },
                        { "license", cur == null ? null : new Dictionary<string, object>
                            {
                                { "user", cur.User }, { "plan", cur.PlanName }, { "key", cur.MaskedKey },
                                { "expires", cur.Lifetime ? "Vitalicia" : Lic.DayToDate(cur.ExpiryDay).ToString("dd/MM/yyyy") }
                            } }
                    };
                case "login":
                    // A refused login throws the message that Auth.Login set. A successful one
                    // answers by running app on the same message, so the page gets the refreshed
                    // state in the same shape.
                    if (Auth.Login(Js.GetS(m, "user", ""), Js.GetS(m, "key", ""), out error) == null) throw new InvalidOperationException(error);
                    return Run(form, "app", m);
                case "logout": Auth.Logout(); return true;
                case "copy": form.CopyText(Js.GetS(m, "text", "")); return true;
                case "paste": return form.GetClipboardText();
                case "drag": form.DoDrag(); return true;
                case "window": form.WindowAction(Js.GetS(m, "op", "")); return true;
                case "sysinfo": return Sys.Info();

                case "tweaks": return TweakEngine.List();
                case "tweaks.apply": return TweakEngine.Apply(Js.GetList(m, "ids"));
                case "tweaks.revert":
                    if (!Ledger.Revert(Js.GetS(m, "tweak", ""), out error)) throw new InvalidOperationException(error);
                    return true;
                case "backups": return Ledger.List();
                case "backups.revertAll":
                    if (!Ledger.RevertAll(out error)) throw new InvalidOperationException(error);
                    return true;
                case "backups.clear": Ledger.ClearAll(); return true;

                case "services": return Sys.Services();
                case "services.set":
                    // A missing start becomes -1 here and a missing pid becomes 0 below; Sys
                    // receives these values unchanged and decides whether they are valid.
                    if (!Sys.SetServiceStart(Js.GetS(m, "name", ""), Js.GetI(m, "start", -1), out error)) throw new InvalidOperationException(error);
                    return true;
                case "processes": return Sys.Processes();
                case "processes.priority":
                    if (!Sys.SetProcessPriority(Js.GetI(m, "pid", 0), Js.GetS(m, "level", ""), out error)) throw new InvalidOperationException(error);
                    return true;

                case "tools.restorePoint": return Tools.RestorePoint();
                case "tools.cleanTemp": return Tools.CleanTemp();
                case "tools.flushDns": return Tools.FlushDns();
                case "tools.dns": return Tools.SetDns(Js.GetS(m, "mode", "auto"));
                // The pickers are called from this worker thread, so the job waits until the user
                // chooses, and their result goes to Tools unchanged.
                case "tools.defender": return Tools.DefenderExclusion(form.PickFolder());
                case "tools.gpuPref": return Tools.AddGamePreference(form.PickExe());
                case "tools.openFolder": Tools.OpenFolder(Js.GetS(m, "which", "")); return true;
                case "tools.afterburner": Tools.OpenAfterburner(); return true;
                case "tools.timerRes":
                    bool on = Js.GetB(m, "on", false);
                    string detail;
                    bool done = TimerRes.Set(on, out detail);
                    // A refused timer request throws with detail. A granted one returns the
                    // requested state together with the resolution text.
                    if (!done) throw new InvalidOperationException(detail);
                    return new Dictionary<string, object> { { "on", on }, { "detail", detail } };
                // Without seconds in the message, the reboot uses 5.
                case "tools.reboot": Sys.Reboot(Js.GetI(m, "seconds", 5)); return true;

                case "games": return Games.List(Js.GetB(m, "force", false));
                case "games.preset": return Games.Preset(Js.GetS(m, "game", ""));
                case "games.export": return Games.Export(Js.GetS(m, "game", ""));
                case "games.gpu": return Games.ApplyGpuPreference(Js.GetS(m, "game", ""));
                case "games.folder": Games.OpenFolder(Js.GetS(m, "game", ""), Js.GetS(m, "kind", "")); return true;
                // Without lines in the message, the tail asks for 200 lines.
                case "log": return Log.Tail(Js.GetI(m, "lines", 200));
                // Unknown names are not in Open, so when this goes through Handle without a
                // session they stop at the gate and never reach this throw.
                default: throw new InvalidOperationException("Comando desconocido: " + cmd);
            }
        }
    }
}
