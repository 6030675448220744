namespace UiHostExample
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.Core.Client;
    using BravaRex.Core.Client.AutoTuning;
    using PerfTuneCommon.DataClasses;
    using Xtu3ServiceLayer;

    /// <summary>
    /// Plays the UI host of the Xtu3ServiceLayer models: registers and starts the client library in direct-connect mode over the
    /// simulation file given on the command line, then runs the commands typed on standard input, one model call each.
    /// </summary>
    public static class Program
    {
        private const string Help = @"Commands (values as 'controls' shows them, '.' as the decimal point):
  help                                   this list
  sysinfo                                system information
  info <key>                             one service-info item, e.g. info BrandString
  controls                               the tuning controls
  propose <id> <value> [<id> <value>...] propose control values; prints what the service makes of them
  discard                                discard the proposed values
  apply [force]                          apply the proposed values
  reboot                                 reboot to apply the values that need one
  xmp                                    the memory XMP profiles
  drives                                 the overclockable drives
  monitors [seconds]                     the monitors, then their live values each second (default 3)
  profiles                               the saved profiles, numbered
  profile show|delete <n>                a profile's values / delete it
  profile load <n>                       propose a profile's values
  profile create <name>                  save the proposed values as a profile
  profile rename <n> <name>              rename a profile
  profile update <n>                     give a profile the proposed values
  stress                                 the stress tests
  stress start <id> <seconds>            start one
  stress status | stress stop            its progress / stop it
  autotune                               automatic tuning: targets and state
  autotune start <target> <seconds> [default]  tune Turbo or ReferenceClock, stressing each step
  autotune status | autotune cancel      its progress / cancel it
  quit";

        private static ClientLibrary client;
        private static Xtu3PerfTuneModel tuning;
        private static Xtu3MonitoringModel monitoring;
        private static Xtu3SystemInfoModel systemInfo;
        private static Xtu3ServiceInfoModel serviceInfo;
        private static Xtu3ProfilesModel profiles;
        private static Xtu3StressTestModel stress;
        private static IAutoTuning autoTuning;
        private static string stressSession;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono UiHostExample.exe <simulation file>");
                return 1;
            }

            client = new ClientLibrary();
            IoC.RegisterInstance<IClientLibrary>(client);
            client.Initialize(true, Path.GetFullPath(args[0]));
            tuning = new Xtu3PerfTuneModel(true, client);
            monitoring = new Xtu3MonitoringModel(true);
            systemInfo = new Xtu3SystemInfoModel();
            systemInfo.Initialize();
            serviceInfo = new Xtu3ServiceInfoModel();
            serviceInfo.Initialize();
            profiles = new Xtu3ProfilesModel(client);
            profiles.Initialize(null);
            stress = new Xtu3StressTestModel();
            stress.Initialize();
            if (tuning.InvalidApplyIds.Count > 0)
            {
                Console.WriteLine("Not applied at the last reboot: controls " + string.Join(", ", tuning.InvalidApplyIds));
            }

            Console.WriteLine("Ready; type help for the commands.");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0)
                    {
                        Run(words);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }

            client.Close();
            return 0;
        }

        private static void Run(string[] w)
        {
            string sub = w.Length > 1 ? w[1] : string.Empty;
            switch (w[0] + (w[0] == "profile" || w[0] == "stress" || w[0] == "autotune" ? " " + sub : string.Empty))
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "sysinfo":
                    systemInfo.GetSystemComponents().ForEach(c => Console.WriteLine("{0,-18} {1,-32} {2}", c.Category, c.Name, c.Value));
                    break;
                case "info":
                    string value = serviceInfo.LookupItem(Arg(w, 1, "info <key>"));
                    Console.WriteLine(string.IsNullOrEmpty(value) ? "no such item" : value);
                    break;
                case "controls":
                    foreach (TuningControl c in tuning.GetAllControls())
                    {
                        List<TuningValue> values = c.PossibleValues;
                        string possible = values.Count > 8 ? values[0].Display + " .. " + values.Last().Display + " (" + values.Count + " values)" : string.Join(", ", values.Select(v => v.Display));
                        Console.WriteLine("{0,5} {1,-36} {2,-14} proposed {3,-14} {4}{5}{6}", c.Id, c.Name, c.ActiveValue.Display, c.ProposedValue.Display, c.IsSettable ? "[" + possible + "]" : "read-only", c.IsRebootRequired ? " reboot" : string.Empty, c.IsEnabled ? string.Empty : " disabled");
                    }

                    break;
                case "propose":
                    TuningProfile proposal = new TuningProfile();
                    for (int i = 1; i < w.Length || i == 1; i += 2)
                    {
                        TuningControl control = Control(Arg(w, i, "propose <id> <value> ..."));
                        proposal.ProposedValues.Add(new TuningItem(control.Id, new TuningValue { Value = Number(Arg(w, i + 1, "propose <id> <value> ...")) }, true));
                    }

                    Propose(proposal);
                    break;
                case "discard":
                    TuningProfile discarded;
                    tuning.DiscardChanges(out discarded);
                    discarded.ProposedValues.ForEach(p => Console.WriteLine("{0,5} {1,-36} proposed {2}", p.ControlId, Control(p.ControlId).Name, p.ProposedValue.Display));
                    break;
                case "apply":
                    Dictionary<string, string> before = tuning.GetAllControls().ToDictionary(c => c.Id, c => c.ActiveValue.Display);
                    TuningProfile active;
                    Console.WriteLine("Apply returned " + tuning.Apply(sub == "force", out active));
                    foreach (TuningItem item in active.ProposedValues.Where(p => before.ContainsKey(p.ControlId) && before[p.ControlId] != p.ProposedValue.Display))
                    {
                        Console.WriteLine("{0,5} {1,-36} {2} -> {3}", item.ControlId, Control(item.ControlId).Name, before[item.ControlId], item.ProposedValue.Display);
                    }

                    break;
                case "reboot":
                    tuning.Reboot();
                    Console.WriteLine("reboot requested");
                    break;
                case "xmp":
                    List<XmpProfile> xmp = tuning.GetXmpProfiles();
                    if (xmp.Count == 0)
                    {
                        Console.WriteLine("no XMP profiles");
                    }

                    for (int i = 0; i < xmp.Count; i++)
                    {
                        Console.WriteLine("XMP profile {0}: {1}", i + 1, string.Join(", ", xmp[i].Items.Select(x => x.Id + " = " + x.Value.ToString(CultureInfo.InvariantCulture))));
                    }

                    break;
                case "drives":
                    List<Drive> drives = tuning.GetDrives();
                    if (drives.Count == 0)
                    {
                        Console.WriteLine("no drives");
                    }

                    drives.ForEach(d => Console.WriteLine("{0}  serial {1}  firmware {2}  control 0x{3:X}", d.DriveModel, d.SerialNum, d.FirmwareRev, d.ControlCode));
                    break;
                case "monitors":
                    List<BasicMonitor> monitors = monitoring.GetAvailableMonitors();
                    monitors.ForEach(m => Console.WriteLine("{0,-20} {1,-32} {2,-5} {3} .. {4}", m.Id, m.DisplayName, m.Units, m.Minimum, m.Maximum));
                    int seconds = w.Length > 1 ? (int)Number(w[1]) : 3;
                    monitoring.Start();
                    for (int i = 1; i <= seconds; i++)
                    {
                        Thread.Sleep(1100);
                        Console.WriteLine("{0}s: {1}", i, string.Join("  ", monitors.Select(m => m.Id + "=" + (m.Value.HasValue ? m.Value.Value.ToString(m.FormatString ?? "0.##", CultureInfo.InvariantCulture) : "-"))));
                    }

                    monitoring.Stop();
                    break;
                case "profiles":
                    List<SavedProfile> saved = profiles.GetProfiles();
                    for (int i = 0; i < saved.Count; i++)
                    {
                        Console.WriteLine("{0}. {1,-24} {2} values{3}  modified {4:g}  id {5}", i + 1, saved[i].Name, saved[i].TuningProfile.ProposedValues.Count, saved[i].IsReadOnly ? "  read-only" : string.Empty, saved[i].ModifiedDate, saved[i].Id);
                    }

                    break;
                case "profile show":
                    Profile(w).TuningProfile.ProposedValues.ForEach(p => Console.WriteLine("{0,5} {1}", p.ControlId, p.ProposedValue.Display));
                    break;
                case "profile load":
                    SavedProfile load = Profile(w);
                    if (!tuning.IsValidProfile(load.TuningProfile))
                    {
                        Console.WriteLine("profile '{0}' holds values that are not valid here; nothing loaded", load.Name);
                        break;
                    }

                    Propose(load.TuningProfile);
                    break;
                case "profile create":
                    string id;
                    SavedProfile created = new SavedProfile { Name = Arg(w, 2, "profile create <name>", true), TuningProfile = tuning.GetProposedProfile(), CreationDate = DateTime.Now, ModifiedDate = DateTime.Now };
                    Console.WriteLine(profiles.CreateProfile(created, out id) ? "created profile " + id : "not created");
                    break;
                case "profile rename":
                    profiles.RenameProfile(Profile(w).Id, Arg(w, 3, "profile rename <n> <name>", true));
                    Console.WriteLine("renamed");
                    break;
                case "profile update":
                    SavedProfile changed = Profile(w);
                    changed.TuningProfile = tuning.GetProposedProfile();
                    changed.ModifiedDate = DateTime.Now;
                    Console.WriteLine(changed.IsReadOnly ? "that profile is read-only" : "UpdateProfile returned " + profiles.UpdateProfile(changed));
                    break;
                case "profile delete":
                    Console.WriteLine("DeleteProfile returned " + profiles.DeleteProfile(Profile(w).Id));
                    break;
                case "stress ":
                    stress.GetAvailableTests().ForEach(t => Console.WriteLine("{0,-14} {1}: {2}", t.Id, t.Name, t.Description));
                    break;
                case "stress start":
                    bool started = stress.StartTest(Arg(w, 2, "stress start <id> <seconds>"), TimeSpan.FromSeconds((double)Number(Arg(w, 3, "stress start <id> <seconds>"))), out stressSession);
                    Console.WriteLine(started ? "started" : "not started (unknown test, or one is running)");
                    break;
                case "stress status":
                    StressTestProgress progress = stress.GetStatus(stressSession);
                    Console.WriteLine("{0}, {1:0}% done, passed {2}, thermal failure {3}", progress.Status, progress.PercentComplete, progress.Passed, progress.ThermalFailure);
                    break;
                case "stress stop":
                    Console.WriteLine("StopTest returned " + stress.StopTest(stressSession));
                    break;
                case "autotune ":
                    Console.WriteLine("targets: {0}; state {1}; session {2}", string.Join(", ", AutoTuner().SupportedTargets), AutoTuner().State, AutoTuner().CurrentSession == null ? "none" : AutoTuner().CurrentSession.SessionId);
                    break;
                case "autotune start":
                    AutoTuneTarget target;
                    if (!Enum.TryParse(Arg(w, 2, "autotune start <target> <seconds>"), true, out target))
                    {
                        throw new ArgumentException("targets: Turbo, ReferenceClock");
                    }

                    Console.WriteLine("StartTuning returned " + AutoTuner().StartTuning(target, TimeSpan.FromSeconds((double)Number(Arg(w, 3, "autotune start <target> <seconds>"))), w.Length > 4 && w[4] == "default"));
                    break;
                case "autotune status":
                    Console.WriteLine("state " + AutoTuner().State);
                    AutoTuner().CurrentProgressList.ForEach(Print);
                    break;
                case "autotune cancel":
                    AutoTuner().Cancel();
                    Console.WriteLine("state " + AutoTuner().State);
                    break;
                default:
                    Console.WriteLine("unknown command '{0}'; type help", string.Join(" ", w));
                    break;
            }
        }

        /// <summary>
        /// The word at index, or with rest the words from there on; a usage message when there is none.
        /// </summary>
        private static string Arg(string[] words, int index, string usage, bool rest = false)
        {
            if (index >= words.Length)
            {
                throw new ArgumentException("usage: " + usage);
            }

            return rest ? string.Join(" ", words.Skip(index)) : words[index];
        }

        private static decimal Number(string text)
        {
            decimal number;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            {
                throw new ArgumentException("'" + text + "' is not a number");
            }

            return number;
        }

        /// <summary>
        /// Proposes the values and prints what the service makes of them.
        /// </summary>
        private static void Propose(TuningProfile proposal)
        {
            TuningProfile result;
            bool invalid;
            if (!tuning.ProposeChange(proposal, out result, out invalid))
            {
                Console.WriteLine("the service refused the proposal");
                return;
            }

            result.ProposedValues.ForEach(p => Console.WriteLine("{0,5} {1,-36} proposed {2}{3}", p.ControlId, Control(p.ControlId).Name, p.ProposedValue.Display, p.Enabled ? string.Empty : " (disabled)"));
            Console.WriteLine(result.RebootRequired ? "a reboot is needed to apply this" : "can be applied without a reboot");
        }

        private static TuningControl Control(string id)
        {
            TuningControl control = tuning.GetAllControls().FirstOrDefault(c => c.Id == id);
            if (control == null)
            {
                throw new ArgumentException("no control " + id + "; see controls");
            }

            return control;
        }

        private static SavedProfile Profile(string[] words)
        {
            List<SavedProfile> saved = profiles.GetProfiles();
            int n = (int)Number(Arg(words, 2, "profile " + words[1] + " <n>"));
            if (n < 1 || n > saved.Count)
            {
                throw new ArgumentException("no profile " + n + "; see profiles");
            }

            return saved[n - 1];
        }

        /// <summary>
        /// The client library's automatic tuning, its progress printed as it comes.
        /// </summary>
        private static IAutoTuning AutoTuner()
        {
            if (autoTuning == null)
            {
                autoTuning = client.AutoTuning;
                autoTuning.OnProgress += Print;
            }

            return autoTuning;
        }

        private static void Print(AutoTuneProgress p)
        {
            Console.WriteLine("autotune {0:T} {1} {2} step {3} control {4} value {5}: {6}", p.EventTime, p.State, p.Step, p.StepNumber, p.ControlId, p.TuningValue, p.Message);
        }
    }
}
