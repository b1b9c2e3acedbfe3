/*
 * Holds the bindable state of one conversion session: the signed-in user, organizations, selected
 * field, input files, upload queues, coupon, credit and images. Each setter raises its change
 * through setValue. The constructor registers lock objects so three bound collections can be
 * updated off the UI thread. Setting User derives the selected organization and the metric and
 * filter flags, then refreshes the email and organization list. IsMetric also writes the area unit
 * into the shared MeasurementSettings instance.
 */
using MyJdApi.Desktop.Structures;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using CommonLib.HelperCode;

using JdAdaptHelpers.JdCalls;

using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;

namespace JdAdaptHelpers.JdCalls
{
	public class MyJdTaskData : NotifyPropertyChanged
	{
		private User _user;
		private ObservableDictionary<string, Job> _jobs;
		private Org _org;
		private FieldInfo _selectedField;
		private JdFieldOperation _selectedFieldOperation;
		public JdOrganizationItem _selectedOrganization;
		public JdOrganizationItem _selectedPartnerOrg;
		private string _coupon;
		private double _couponCreditInAcres;
		private string _token;
		private string _secret;
		private string _selectedImageBase64;
		private bool _showHelp;
		private bool _useFiltered = true;
		private bool _isMetric = true;

		public MyJdTaskData() {
			// Synchronization is tied to the collection instances held at construction. A
			// collection later assigned through the Fields, Files or PartnerOrgs setter is not
			// registered. Writers on other threads must lock the matching object.
			BindingOperations.EnableCollectionSynchronization(Fields, _fieldsLock);
			BindingOperations.EnableCollectionSynchronization(Files, _filesLock);
			BindingOperations.EnableCollectionSynchronization(PartnerOrgs, _partnerOrgsLock);

			// Only assigning a new Files collection or a new SelectedField reaches this handler.
			// Adding items to the existing Files collection raises CollectionChanged, not
			// PropertyChanged, so it does not re-raise ReadyToConvert.
			PropertyChanged += (e, args) => {
				switch(args.PropertyName) {
					case nameof(Files):
					case nameof(SelectedField):
						onPropertyChanged(nameof(ReadyToConvert));
						break;
				}
			};
		}

		public bool ReadyToConvert {
			get {
				// True only with at least one file, a selected field and an active boundary. For
				// example, two files with a field whose boundaries are all inactive give false.
				return Files.Count() > 0 && SelectedField != null && SelectedField.JdActiveBoundary != null;
			}
		}

		/// <summary>
		/// Plain auto-property: unlike the rest, it raises no change notification.
		/// </summary>
		public JdOrganizationItem OrgForFields { get; set; }
		public User User {
			get { return _user; }
			set {
				setValue(ref _user, value);
				// Picks the organization whose Id equals the user's OrgId. A null user, a missing
				// list or no match leaves SelectedOrganization null.
				SelectedOrganization = _user?.JDData?.Organizations?.Organizations?.Where(v => v.Id == _user?.OrgId)?.FirstOrDefault();
				// Metric is assigned straight to a bool, so this check only skips a null user.
				// Setting User to null keeps the current IsMetric and UseFiltered values.
				if(_user?.Metric != null) {
					IsMetric = _user.Metric;
				}
				if(_user?.Filtered != null) {
					UseFiltered = _user.Filtered;
				}
				// EMail and Organizations are computed from User, so bindings to them are
				// refreshed here.
				onPropertyChanged(nameof(EMail));
				onPropertyChanged(nameof(Organizations));
			}
		}

		public ObservableDictionary<string, Job> Jobs {
			get { return _jobs; }
			set { setValue(ref _jobs, value); }
		}

		public Org Org {
			get { return _org; }
			set {
				setValue(ref _org, value);
				onPropertyChanged(nameof(Credit));
			}
		}

		public bool UseFiltered {
			get { return _useFiltered; }
			set { setValue(ref _useFiltered, value); }
		}
		public bool IsMetric {
			get { return _isMetric; }
			set {
				setValue(ref _isMetric, value);
				if(_isMetric)
					MeasurementSettings.Instance.AreaType = AreaTypes.Hectares;
				else
					MeasurementSettings.Instance.AreaType = AreaTypes.Acres;
			}
		}

		public FieldInfo SelectedField {
			get { return _selectedField; }
			set { setValue(ref _selectedField, value); }
		}

		private readonly object _fieldsLock = new object();
		private ObservableCollection<FieldInfo> _fields = new ObservableCollection<FieldInfo>();
		public ObservableCollection<FieldInfo> Fields {
			get { return _fields; }
			set { setValue(ref _fields, value); }
		}

		private readonly object _filesLock = new object();
		private ObservableCollection<string> _files = new ObservableCollection<string>();
		public ObservableCollection<String> Files {
			get { return _files; }
			set { setValue(ref _files, value); }
		}

		public JdFieldOperation SelectedFieldOperation {
			get { return _selectedFieldOperation; }
			set { setValue(ref _selectedFieldOperation, value); }
		}

		private readonly object _fieldOperationsLock = new object();
		private ObservableCollection<JdFieldOperation> _fieldOperations = new ObservableCollection<JdFieldOperation>();
		public ObservableCollection<JdFieldOperation> FieldOperations {
			get { return _fieldOperations; }
			set { setValue(ref _fieldOperations, value); }
		}

		private ObservableCollection<UploadFile> _filesToUpload = new ObservableCollection<UploadFile>();
		public ObservableCollection<UploadFile> FilesToUpload {
			get { return _filesToUpload; }
			set { setValue(ref _filesToUpload, value); }
		}

		private ObservableCollection<UploadFile> _selectedFilesToUpload = new ObservableCollection<UploadFile>();
		public ObservableCollection<UploadFile> SelectedFilesToUpload {
			get { return _selectedFilesToUpload; }
			set { setValue(ref _selectedFilesToUpload, value); }
		}

		private ObservableCollection<JdFileItem> _mjdFiles = new ObservableCollection<JdFileItem>();
		public ObservableCollection<JdFileItem> MjdFiles {
			get { return _mjdFiles; }
			set { setValue(ref _mjdFiles, value); }
		}
		private ObservableCollection<JdFileItem> _selectedMjdFiles = new ObservableCollection<JdFileItem>();
		public ObservableCollection<JdFileItem> SelectedMjdFiles {
			get { return _selectedMjdFiles; }
			set { setValue(ref _selectedMjdFiles, value); }
		}

		public string EMail {
			get { return User?.JDData?.EmailAddresses?.emailAddresses?[0]?.Value; }
		}
		public JdOrganizationItem SelectedOrganization {
			get { return _selectedOrganization; }
			set { setValue(ref _selectedOrganization, value); }
		}
		public ObservableCollection<JdOrganizationItem> Organizations {
			get {
				if(User?.JDData?.Organizations?.Organizations == null)
					return null;
				// Each read returns a new collection copied from the user's data, so adding to or
				// removing from it leaves that data unchanged.
				return new ObservableCollection<JdOrganizationItem>(User?.JDData?.Organizations?.Organizations);
			}
		}
		public double Credit {
			// With no Org this yields 0. Otherwise it yields Org.Credit as is.
			get { return Org?.Credit == null?0: Org.Credit; }
		}

		private readonly object _partnerOrgsLock = new object();
		private ObservableCollection<JdOrganizationItem> _partnerOrg = new ObservableCollection<JdOrganizationItem>();

		public JdOrganizationItem SelectedPartnerOrg {
			get { return _selectedPartnerOrg; }
			set { setValue(ref _selectedPartnerOrg, value); }
		}
		public ObservableCollection<JdOrganizationItem> PartnerOrgs {
			get { return _partnerOrg; }
			set { setValue(ref _partnerOrg, value); }
		}

		public String Coupon {
			get { return _coupon; }
			set { setValue(ref _coupon, value); }
		}
		public double CouponCreditInAcres {
			get { return _couponCreditInAcres; }
			set { setValue(ref _couponCreditInAcres, value); }
		}
		public string Token {
			get { return _token; }
			set { setValue(ref _token, value); }
		}
		public string Secret {
			get { return _secret; }
			set { setValue(ref _secret, value); }
		}
		public string SelectedImageBase64 {
			get { return _selectedImageBase64; }
			set { setValue(ref _selectedImageBase64, value); }
		}
		ObservableDictionary<string, string> _imagesBase64 = new ObservableDictionary<string, string>();
		public ObservableDictionary<string, string> ImagesBase64 {
			get { return _imagesBase64; }
			set {
				// The selection is cleared before the swap so that it never names an image from
				// the replaced dictionary.
				SelectedImageBase64 = null;
				setValue(ref _imagesBase64, value);
			}
		}

		public bool ShowHelp {
			get { return _showHelp; }
			set { setValue(ref _showHelp, value); }
		}
	}
}
