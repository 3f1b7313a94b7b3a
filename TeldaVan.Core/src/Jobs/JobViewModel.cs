/*
 * Edits a job, which is an ordered list of steps saved as XML, and turns the checked steps into a
 * DbShell Batch to run or to open in a DbShell window. UI commands add, remove, rename, reorder
 * and run steps, and each change calls Modify. GetEditorText and SetEditorText convert the Steps
 * collection to and from a "Job" XML document; loading resets the modified flag and selects the
 * first step. Generation goes through GenerateDbShellSafe, which collects errors in a JobErrorList
 * and returns null after showing them, so callers need only a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.IO;
using System.Xml;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.DbShellApi;
using DbShell.Common;
using DbShell.Core;
using TeldaVan.Core.MainWindow;
using DbShell.Core.Utility;
using DbShell.Core.Runtime;

namespace TeldaVan.Core.Jobs
{
    public class JobViewModel : DbShellExecutableViewModel
    {
        public ICommand AddStepCommand { get; private set; }
        public ICommand RemoveStepCommand { get; private set; }
        public ICommand RenameStepCommand { get; private set; }
        public ICommand MoveUpStepCommand { get; private set; }
        public ICommand MoveDownStepCommand { get; private set; }
        public ICommand RunCurrentStepCommand { get; private set; }
        public ICommand GenerateDbShellCommand { get; private set; }

        JobStep _currentStep;
        bool _stepListVisible = true;

        public ObservableCollection<JobStep> Steps { get; private set; }

        public override string Extension { get { return "job"; } }
        public override string GeneratedPrefix { get { return "Job"; } }
        public override string Image { get { return "/Images/designersmall.png"; } }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<JobProjectItem>();
        }

        protected override string DialogFilter { get { return "Job file (*.job)|*.job"; } }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new JobProjectItem(DatabaseProject.Instance);
        }

        public override AppObject CreateAppObject()
        {
            if (ProjectItem != null) return new JobAppObject((JobProjectItem)ProjectItem);
            else return null;
        }

        public JobViewModel()
        {
            // The command parameter is the step type name, used both to test availability and to
            // create the step.
            AddStepCommand = new RelayCommand(p => AddStep(p.ToString()), p => JobStep.StepAvailable(p.ToString()));
            RemoveStepCommand = new RelayCommand(p => RemoveStep(), p => CurrentStep != null);
            RenameStepCommand = new RelayCommand(p => RenameStep(), p => CurrentStep != null);
            MoveUpStepCommand = new RelayCommand(p => MoveStep(-1), p => MoveStepAvailable(-1));
            MoveDownStepCommand = new RelayCommand(p => MoveStep(1), p => MoveStepAvailable(1));
            RunCurrentStepCommand = new RelayCommand(p => RunCurrentStep(), p => CurrentStep != null);
            GenerateDbShellCommand = new RelayCommand(p => OpenDbShellWindow());
            Steps = new ObservableCollection<JobStep>();
            // Any add, remove, move or clear on Steps makes the step list visible again.
            Steps.CollectionChanged += Steps_CollectionChanged;
        }


        private bool MoveStepAvailable(int d)
        {
            if (CurrentStep == null) return false;
            int i = Steps.IndexOf(CurrentStep);
            // With 3 steps and the current one at index 2, moving down gives i+d = 3, which is not
            // below Count, so that move is disabled. Moving up from index 0 gives -1 and is
            // disabled too.
            return i + d >= 0 && i + d < Steps.Count;
        }

        private void MoveStep(int d)
        {
            int i = Steps.IndexOf(CurrentStep);
            // Swaps the current step with its neighbour. CurrentStep stays the same object, so the
            // selection follows the moved step.
            Steps.Exchange(i, i + d);
            Modify();
        }

        private void RenameStep()
        {
            string newname = Utility.Injecting.Dialog.InputBox("Please type new step name", CurrentStep.Name);
            // A null result from the input box means cancel, and the name and modified state are
            // left alone.
            if (newname != null)
            {
                CurrentStep.Name = newname;
                Modify();
            }
        }

        void Steps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            StepListVisible = true;
        }
        public bool StepListVisible
        {
            get { return _stepListVisible; }
            set
            {
                _stepListVisible = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Builds one Batch from the checked steps in list order, wrapping each step's commands
        /// between "Entering step" and "Finished step" echo messages. Unchecked steps are skipped,
        /// so with none checked the batch is empty; problems go into the given error list rather
        /// than being thrown.
        /// </summary>
        public Batch GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            var batch = new Batch();
            foreach (var step in Steps)
            {
                if (step.IsChecked)
                {
                    batch.Commands.Add(new Echo() { Message = string.Format("Entering step {0}", step.DisplayName) });
                    batch.Commands.Add(step.GenerateDbShell(errors, generateUsageStats));
                    batch.Commands.Add(new Echo() { Message = string.Format("Finished step {0}", step.DisplayName) });
                }
            }
            return batch;
        }

        /// <summary>
        /// Runs a generator (by default GenerateDbShell for the whole job) and returns its result
        /// only if it reported no errors. Collected errors replace the message log and null is
        /// returned; an exception clears the log, logs its message and also returns null.
        /// </summary>
        public IRunnable GenerateDbShellSafe(Func<JobErrorList, bool, IRunnable> generator = null, bool generateUsageStats = false)
        {
            if (generator == null) generator = GenerateDbShell;
            try
            {
                JobErrorList errors = new JobErrorList();
                IRunnable shell = generator(errors, generateUsageStats);
                if (errors.Any())
                {
                    ShowErrorLog(errors);
                    return null;
                }
                return shell;
            }
            catch (Exception ex)
            {
                Messages.Clear();
                DispatchLogError(ex.Message);
                return null;
            }
        }

        private void RunCurrentStep()
        {
            // Passes the current step's own generator, so only that step is built, without the
            // echo wrappers or the checked test.
            IRunnable shell = GenerateDbShellSafe(CurrentStep.GenerateDbShell);
            if (shell == null) return;
            ExecuteJob(shell);
        }

        public void ShowErrorLog(JobErrorList errors)
        {
            // Earlier messages are cleared so the log shows only this generation's errors.
            Messages.Clear();
            foreach (string err in errors)
            {
                DispatchLogError(err);
            }
        }

        public void OpenDbShellWindow(Func<JobErrorList, bool, IRunnable> generator = null)
        {
            IRunnable shell = GenerateDbShellSafe(generator);
            if (shell == null) return;

            // The runnable is serialized to XAML text, and that text opens a new DbShell window.
            string value = XamlSerializer.Serialize(shell);
            MainWindowModel.Instance.NewDbShellWindow(value);
        }

        private void RemoveStep()
        {
            if (!Utility.Injecting.Dialog.Confirm("Really remove current step?")) return;

            Steps.Remove(CurrentStep);
            // After removal the selection moves to the first remaining step, or to null when the
            // list is empty.
            CurrentStep = Steps.FirstOrDefault();
            Modify();
        }

        private void AddStep(string stepName)
        {
            // CreateStep may return null, and then nothing is added, selected or marked modified.
            JobStep step = JobStep.CreateStep(stepName, this);
            if (step != null)
            {
                Steps.Add(step);
                CurrentStep = step;
                Modify();
            }
        }

        public JobStep CurrentStep
        {
            get { return _currentStep; }
            set
            {
                _currentStep = value;
                NotifyChanged();
            }
        }

        public override string GetEditorText()
        {
            // The root element "Job" holds one "Step" child for each step, in list order.
            XmlDocument doc = XmlTool.CreateDocument("Job", false);
            SaveToXml(doc.DocumentElement);
            using (StringWriter sw = new StringWriter())
            {
                doc.Save(sw);
                return sw.ToString();
            }
        }

        void SaveToXml(XmlElement xml)
        {
            foreach (JobStep step in Steps)
            {
                step.SaveToXml(xml.AddChild("Step"));
            }
        }

        public override void SetEditorText(string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(value);
            LoadFromXml(doc.DocumentElement);
        }

        void LoadFromXml(XmlElement xml)
        {
            // Existing steps are cleared first. For each "Step" element, CreateFromXml makes the
            // step and the step then reads its own settings from the same element.
            Steps.Clear();
            foreach (XmlElement xmlstep in xml.SelectNodes("Step"))
            {
                JobStep step = JobStep.CreateFromXml(xmlstep, this);
                step.LoadFromXml(xmlstep);
                Steps.Add(step);
            }
            // The loaded content is marked unmodified, and then the first step, if any, is
            // selected.
            Unmodify();
            CurrentStep = Steps.FirstOrDefault();
        }
        protected override bool LoadRunner(ShellRunner runner)
        {
            // This runner path asks for usage stats (true), unlike the window and single-step
            // paths. Returning false tells the caller nothing was loaded.
            IRunnable cmd = GenerateDbShellSafe(null, true);
            if (cmd == null) return false;
            runner.LoadObject(cmd);
            return true;
        }
    }

}
