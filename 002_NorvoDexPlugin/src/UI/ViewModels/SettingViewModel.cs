/*
 * Backs a settings panel for the active Rhino document. It edits the user's profile (name, job id,
 * project directory), which is kept by the user-settings service, and edits project info stored in
 * the document through the project-setting service. User-setting setters go through MarkDirty,
 * which flags unsaved edits unless LoadSettings is running and recomputes whether the profile
 * matches the one stored in the document. Project-info setters only clear the project status line
 * when a value changes. Commands open the cargo and cargo-label dialogs, save or reload settings,
 * copy the profile into the document, write project info, create a project and print layouts, and
 * report the outcome through StatusText or ProjectInfoStatusText.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.ProjectSettingDto;
using NorvoDex.Core.Dto.UserSettingDto;
using NorvoDex.Core.Models;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.Views;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;
using Rhino;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace NorvoDex.Plugin.UI.ViewModels
{
    public class SettingViewModel : ModelBase
    {
        /// <summary>
        /// Title passed to the multi-select dialog that picks cargo label fields.
        /// </summary>
        private const string CargoLabelTitle = "Cargo label";

        private readonly DocumentContext _documentContext;
        private readonly IDataProvider _dataProvider;
        private readonly IProjectSettingService _projectSettingService;
        private readonly ICargoService _cargoService;
        private readonly ICargoLabelService _cargoLabelService;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IProjectDirectoryPicker _projectDirectoryPicker;
        private readonly IProjectCreationService _projectCreationService;
        private readonly ILayoutPrintWorkflowService _printWorkflow;
        /// <summary>
        /// True only while LoadSettings copies stored values in, so the setters it triggers don't
        /// mark the view dirty.
        /// </summary>
        private bool _isLoading;
        private bool _isDirty;
        private string _userName = string.Empty;
        private string _jobId = string.Empty;
        private string _projectDirectoryPath = string.Empty;
        /// <summary>
        /// Profile values as read back from the document; UpdateSyncState compares them against
        /// UserName and JobId.
        /// </summary>
        private string _documentUserName = string.Empty;
        private string _documentJobId = string.Empty;
        private string _syncStatus = string.Empty;
        private string _statusText = string.Empty;
        private string _projectName = string.Empty;
        private string _projectRemarks = string.Empty;
        private string _projectPlanName = string.Empty;
        private string _projectStatus = string.Empty;
        private string _projectRevision = string.Empty;
        private string _projectInfoStatusText = string.Empty;

        public SettingViewModel(
            DocumentContext documentContext,
            IDataProvider dataProvider,
            IProjectSettingService projectSettingService,
            ICargoService cargoService,
            ICargoLabelService cargoLabelService,
            IUserSettingsService userSettingsService,
            IProjectDirectoryPicker projectDirectoryPicker,
            SettingsLayerManagementViewModel layerManagement,
            IProjectCreationService projectCreationService,
            ILayoutPrintWorkflowService printWorkflow)
        {
            _documentContext = documentContext;
            _dataProvider = dataProvider;
            _projectSettingService = projectSettingService;
            _cargoService = cargoService;
            _cargoLabelService = cargoLabelService;
            _userSettingsService = userSettingsService;
            _projectDirectoryPicker = projectDirectoryPicker;
            _projectCreationService = projectCreationService;
            // Only the print workflow is checked here; passing null for it stops construction with
            // ArgumentNullException.
            _printWorkflow = printWorkflow ?? throw new ArgumentNullException(nameof(printWorkflow));

            LayerManagement = layerManagement;
            // The commands are created before the loading calls below because MarkDirty,
            // RefreshDocumentProfile and RefreshProjectInfo call UpdateCanExecute on them, so
            // loading first would dereference null command properties.
            CargoConfigurationCommand = new RelayCommand(OpenCargoConfigWindows);
            CargoLabelConfigurationCommand = new RelayCommand(OpenCargoLabelConfigurationWindow);
            SaveCommand = new RelayCommand(SaveSettings);
            ResetCommand = new RelayCommand(ResetSettings);
            BrowseProjectDirectoryCommand = new RelayCommand(BrowseProjectDirectory);
            SyncProfileToDocumentCommand = new RelayCommand(SyncProfileToDocument, () => CanSyncToDocument);
            // Document-bound commands are enabled only while a document is open, and
            // RefreshProjectInfo re-queries their availability.
            UpdateDocumentInfoCommand = new RelayCommand(UpdateDocumentInfo, () => _documentContext.Doc != null);
            SaveAsNewProjectCommand = new RelayCommand(SaveAsNewProject, () => _documentContext.Doc != null);
            PrintCommand = new RelayCommand(PrintLayouts, () => _documentContext.Doc != null);
            // A null current settings object falls back to defaults. RefreshDocumentProfile must
            // follow LoadSettings, because the sync state computed during loading sees empty
            // document values and is only correct once the document profile has been read.
            LoadSettings(_userSettingsService.Current ?? new UserSettings());
            RefreshDocumentProfile();
            RefreshProjectInfo();
        }


        public SettingsLayerManagementViewModel LayerManagement { get; }

        public ICommand CargoConfigurationCommand { get; }

        public ICommand CargoLabelConfigurationCommand { get; }

        public ICommand SaveCommand { get; }

        public ICommand ResetCommand { get; }

        public ICommand BrowseProjectDirectoryCommand { get; }

        public ICommand SyncProfileToDocumentCommand { get; }

        public ICommand UpdateDocumentInfoCommand { get; }

        public ICommand SaveAsNewProjectCommand { get; }

        public ICommand PrintCommand { get; }

        public string ProjectName
        {
            get => _projectName;
            set => SetProjectField(ref _projectName, value);
        }

        public string ProjectRemarks
        {
            get => _projectRemarks;
            set => SetProjectField(ref _projectRemarks, value);
        }

        public string ProjectPlanName
        {
            get => _projectPlanName;
            set => SetProjectField(ref _projectPlanName, value);
        }

        public string ProjectStatus
        {
            get => _projectStatus;
            set => SetProjectField(ref _projectStatus, value);
        }

        public string ProjectRevision
        {
            get => _projectRevision;
            set => SetProjectField(ref _projectRevision, value);
        }

        public string ProjectInfoStatusText
        {
            get => _projectInfoStatusText;
            private set => SetProperty(ref _projectInfoStatusText, value);
        }

        /// <summary>
        /// Null is stored as an empty string, and the property name comes from the calling setter.
        /// The status line is cleared only on a real change, so a stale "updated" message
        /// disappears at the first edit.
        /// </summary>
        private void SetProjectField(ref string field, string value, [CallerMemberName] string propertyName = null)
        {
            if (SetProperty(ref field, value ?? string.Empty, propertyName))
                ProjectInfoStatusText = string.Empty;
        }

        public void RefreshProjectInfo()
        {
            // A null result falls back to an empty ProjectInfo. The status line is cleared again
            // after the assignments, so it ends up empty even when no value changed.
            var info = _projectSettingService.GetProjectInfo(_documentContext.Doc) ?? new ProjectInfo();
            ProjectName = info.Project;
            ProjectRemarks = info.Remarks;
            ProjectPlanName = info.PlanName;
            ProjectStatus = info.Status;
            ProjectRevision = info.Revision;
            ProjectInfoStatusText = string.Empty;
            ((RelayCommand<object>)UpdateDocumentInfoCommand).UpdateCanExecute();
            ((RelayCommand<object>)SaveAsNewProjectCommand).UpdateCanExecute();
            ((RelayCommand<object>)PrintCommand).UpdateCanExecute();
        }

        private void PrintLayouts()
        {
            var doc = _documentContext.Doc;
            if (doc == null) return;
            try
            {
                var result = _printWorkflow.PrintLayouts(doc);
                // Cancel maps to an empty status so that cancelling leaves no message, and any
                // result other than the three named ones is reported as a failure.
                ProjectInfoStatusText = result switch
                {
                    global::Rhino.Commands.Result.Success => "PDF exported.",
                    global::Rhino.Commands.Result.Nothing => "No layouts available to print.",
                    global::Rhino.Commands.Result.Cancel => string.Empty,
                    _ => "Failed to print layouts."
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the workflow are shown in the status line rather than escaping
                // the command.
                ProjectInfoStatusText = "Print failed: " + ex.Message;
            }
        }

        private void SaveAsNewProject()
        {
            var doc = _documentContext.Doc;
            if (doc == null)
                return;

            var result = _projectCreationService.Create(doc);
            // The status line shows either the new project file path or the service's error
            // message.
            ProjectInfoStatusText = result.Success ? $"Project created: {result.ProjectFilePath}" : result.ErrorMessage;
        }

        private void UpdateDocumentInfo()
        {
            if (_documentContext.Doc == null)
                return;

            // Values are trimmed before they are written, so " Rev A " is stored as "Rev A".
            var info = new ProjectInfo
            {
                Project = ProjectName.Trim(),
                Remarks = ProjectRemarks.Trim(),
                PlanName = ProjectPlanName.Trim(),
                Status = ProjectStatus.Trim(),
                Revision = ProjectRevision.Trim(),
            };

            if (!_projectSettingService.SetProjectInfo(_documentContext.Doc, info))
            {
                ProjectInfoStatusText = "Failed to update document info.";
                return;
            }

            // RefreshProjectInfo re-reads the stored values and clears the status line, so the
            // success message has to be set after it.
            RefreshProjectInfo();
            ProjectInfoStatusText = "Document info updated.";
        }

        public string UserName
        {
            get => _userName;
            set
            {
                // Each user-setting setter turns null into an empty string and calls MarkDirty
                // only when the value actually changed.
                if (SetProperty(ref _userName, value ?? string.Empty))
                    MarkDirty();
            }
        }

        public string JobId
        {
            get => _jobId;
            set
            {
                if (SetProperty(ref _jobId, value ?? string.Empty))
                    MarkDirty();
            }
        }

        public string ProjectDirectoryPath
        {
            get => _projectDirectoryPath;
            set
            {
                if (SetProperty(ref _projectDirectoryPath, value ?? string.Empty))
                    MarkDirty();
            }
        }

        public string DocumentUserName
        {
            get => _documentUserName;
            private set => SetProperty(ref _documentUserName, value ?? string.Empty);
        }

        public string DocumentJobId
        {
            get => _documentJobId;
            private set => SetProperty(ref _documentJobId, value ?? string.Empty);
        }

        public string SyncStatus
        {
            get => _syncStatus;
            private set => SetProperty(ref _syncStatus, value ?? string.Empty);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value ?? string.Empty);
        }

        public bool IsDirty
        {
            get => _isDirty;
            private set => SetProperty(ref _isDirty, value);
        }

        /// <summary>
        /// Whitespace-only values such as "  " count as blank here, so they keep the sync command
        /// disabled.
        /// </summary>
        public bool CanSyncToDocument =>
            _documentContext.Doc != null &&
            !string.IsNullOrWhiteSpace(UserName) &&
            !string.IsNullOrWhiteSpace(JobId);

        private void LoadSettings(UserSettings settings)
        {
            // With the flag set, the setters below still update the sync state but don't set
            // IsDirty. The finally block resets the flag even if an assignment throws.
            _isLoading = true;
            try
            {
                UserName = settings.ProfileInfo.Name;
                JobId = settings.ProfileInfo.JobId;
                ProjectDirectoryPath = settings.ProjectDirectory.RootPath;
                // IsDirty and StatusText are reset after the fields, so every load leaves a clean
                // state with no message.
                IsDirty = false;
                StatusText = string.Empty;
            }
            finally
            {
                _isLoading = false;
            }

            UpdateSyncState();
        }

        private void MarkDirty()
        {
            // While loading, the dirty flag and the status are left alone, but the sync status and
            // the sync command's availability are still recomputed.
            if (!_isLoading)
            {
                IsDirty = true;
                StatusText = string.Empty;
            }

            UpdateSyncState();
            OnPropertyChanged(nameof(CanSyncToDocument));
            ((RelayCommand<object>)SyncProfileToDocumentCommand).UpdateCanExecute();
        }

        private void SaveSettings()
        {
            if (!TrySaveSettings())
                return;

            // TrySaveSettings ends in LoadSettings, which clears StatusText, so the success
            // message is written afterwards. On failure, the error text was already set inside
            // TrySaveSettings.
            StatusText = "User settings saved.";
        }

        private void ResetSettings()
        {
            // The result of Reload, or defaults if it is null, replaces all edited fields and
            // clears IsDirty. The message follows LoadSettings for the same reason as in
            // SaveSettings.
            LoadSettings(_userSettingsService.Reload() ?? new UserSettings());
            StatusText = "Unsaved changes were reset.";
        }

        private void BrowseProjectDirectory()
        {
            // A blank result, such as a cancelled picker, keeps the current path. A new path goes
            // through the setter and marks the view dirty.
            var selected = _projectDirectoryPicker.PickDirectory(ProjectDirectoryPath);
            if (!string.IsNullOrWhiteSpace(selected))
                ProjectDirectoryPath = selected;
        }

        private void SyncProfileToDocument()
        {
            // This is checked again here because the command can be executed without CanExecute
            // being consulted.
            if (!CanSyncToDocument)
                return;

            var profile = new UserProfileInfo
            {
                Name = UserName.Trim(),
                JobId = JobId.Trim()
            };

            // On failure the displayed document profile is not refreshed.
            if (!_projectSettingService.SetUserProfile(_documentContext.Doc, profile))
            {
                StatusText = "Failed to copy profile to the current document.";
                return;
            }

            // The profile is re-read from the document rather than copied from the local values,
            // so the display shows what was actually stored, and SyncStatus is recomputed.
            RefreshDocumentProfile();
            StatusText = "Profile copied to the current document.";
        }

        private bool TrySaveSettings()
        {
            // The existing Current object is modified in place; a new object is created only when
            // Current is null.
            var settings = _userSettingsService.Current ?? new UserSettings();
            settings.SchemaVersion = 2;
            settings.ProfileInfo = new UserProfileInfo
            {
                Name = UserName.Trim(),
                JobId = JobId.Trim(),
            };
            settings.ProjectDirectory = new ProjectDirectorySettings
            {
                RootPath = ProjectDirectoryPath.Trim(),
            };

            if (!_userSettingsService.Save(settings))
            {
                StatusText = "Failed to save user settings.";
                return false;
            }

            // Loading back from Current, or from the object just saved if Current is null, resets
            // IsDirty and the status line.
            LoadSettings(_userSettingsService.Current ?? settings);
            return true;
        }

        private void RefreshDocumentProfile()
        {
            // A document with no profile yields an empty name and job id, which UpdateSyncState
            // reports as having no user profile.
            var profile = _projectSettingService.GetUserProfile(_documentContext.Doc) ?? new UserProfileInfo();
            DocumentUserName = profile.Name;
            DocumentJobId = profile.JobId;
            UpdateSyncState();
            OnPropertyChanged(nameof(CanSyncToDocument));
            ((RelayCommand<object>)SyncProfileToDocumentCommand).UpdateCanExecute();
        }

        private void UpdateSyncState()
        {
            // This branch applies only when both document values are blank; if just one is blank,
            // the values are still compared.
            if (string.IsNullOrWhiteSpace(DocumentUserName) && string.IsNullOrWhiteSpace(DocumentJobId))
            {
                SyncStatus = "The current document has no user profile.";
                return;
            }

            // The local values are trimmed but the document values are not, and the comparison is
            // ordinal, so case matters. For example, JobId " J42 " against document "J42" is in
            // sync, while against "j42" it differs.
            var isSynced = string.Equals(UserName.Trim(), DocumentUserName, StringComparison.Ordinal) &&
                           string.Equals(JobId.Trim(), DocumentJobId, StringComparison.Ordinal);
            SyncStatus = isSynced
                ? "Profile and document are in sync."
                : "Profile and document are different.";
        }

        private void OpenCargoConfigWindows()
        {
            // A fresh view model is built on each open, and the window is modal, so this method
            // returns only after the window closes.
            var cargoConfigViewModel = new CargoConfigurationViewModel(
                _documentContext,
                _dataProvider,
                _projectSettingService,
                _cargoService);

            var cargoConfigWindow = new CargoConfigurationView
            {
                DataContext = cargoConfigViewModel
            };

            DialogPositionService.Prepare(cargoConfigWindow);
            cargoConfigWindow.ShowDialog();
        }
        private void OpenCargoLabelConfigurationWindow()
        {
            // The label dialog may be applied with nothing selected. The values pinned in the
            // dialog's Standard preset are the names of CargoLabelFields.StandardFields.
            var dialogViewModel = new MultiSelectDialogViewModel(
                CargoLabelTitle,
                CargoLabelFields.Names.ToArray(),
                CargoLabelFields.ToNames(ResolveInitialLabelFields()),
                standardValues: CargoLabelFields.ToNames(CargoLabelFields.StandardFields));
            // The dialog lists every name in CargoLabelFields.Names and starts with the document's
            // stored label fields selected.
            var dialog = new MultiSelectDialog(dialogViewModel);
            // The handler detaches itself first, so one close request is handled only once. On
            // apply, the selected names are turned back into a CargoLabelField and written before
            // the dialog closes with the matching DialogResult.
            void OnRequestClose(bool applied)
            {
                dialogViewModel.RequestClose -= OnRequestClose;
                if (applied)
                {
                    var newFields = CargoLabelFields.FromNames(dialogViewModel.GetSelectedValues());
                    ApplyLabelFields(newFields);
                }

                dialog.DialogResult = applied;
                dialog.Close();
            }
            dialogViewModel.RequestClose += OnRequestClose;
            // Closing the window by other means also detaches the handler, so the view model keeps
            // no reference to it once the dialog is closed.
            dialog.Closed += (_, _) => dialogViewModel.RequestClose -= OnRequestClose;

            DialogPositionService.Prepare(dialog);
            dialog.ShowDialog();
        }

        private CargoLabelField ResolveInitialLabelFields()
        {
            // The document's stored fields are read each time, so the preselection reflects any
            // change applied earlier.
            return _projectSettingService.GetCargoLabelFields(_documentContext.Doc);
        }

        private void ApplyLabelFields(CargoLabelField fields)
        {
            var doc = _documentContext.Doc;
            // An unchanged selection returns early, so labels are not rebuilt when the same fields
            // are applied again.
            if (_projectSettingService.GetCargoLabelFields(doc) == fields)
                return;

            // If storing the fields fails, the labels are left as they were and no update is
            // attempted.
            if (!_projectSettingService.SetCargoLabelFields(doc, fields))
                return;

            _cargoLabelService.UpdateLabels(doc, fields, true);
        }
    }
}
