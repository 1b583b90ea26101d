/*
 * Exposes the application's persisted settings as properties, with Category, DefaultValue and
 * Description attributes so an options dialog can group, reset and describe them. Each getter and
 * setter reads or writes Properties.Settings.Default directly, and enum options are stored there
 * as ints. Two setters also act at once: StayOnTop changes the main form, and Registered_Extension
 * creates or deletes the HKEY_CLASSES_ROOT keys that link .ffs files to this executable.
 * isRegistred reads those keys back.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.ComponentModel;

namespace ElveRo.SdFs
{
    /// <summary>
    /// Class that represent all available options accessible via the options dialog
    /// </summary>
	public class MyOptions
	{
        public enum EDblClickAction {None, Extract, Property};
        /// <summary>
        /// Units is stored as its int value, so the order here fixes the meaning of saved settings:
        /// Blocks=0, Bytes=1, KBytes=2. Reordering or inserting members changes what existing saved
        /// values mean.
        /// </summary>
        public enum EUnits { Blocks, Bytes, KBytes, MBytes, Percent }
        private static readonly string s_ext = ".ffs";				// file format extension
        /// <summary>
        /// Name of the class key that the .ffs key's default value points to, and under which the
        /// open command is registered.
        /// </summary>
        private static readonly string s_appName = "Lanverex.SDFs";		// Registry: shortcut to open a FFS file
        private static readonly string s_appDesc = "Lanverex SD file system explorer";	// Registry description

        /// <summary>
        /// Used only by the StayOnTop setter to apply TopMost immediately.
        /// </summary>
        private Form m_mainForm;

        /// <summary>
        /// mainForm must not be null if StayOnTop will ever be set, since its setter dereferences
        /// it.
        /// </summary>
        public MyOptions(Form mainForm)
        {
            m_mainForm = mainForm;
        }

        // confirm save as/save (usually and by default true)
		[Category("General")]
		[DefaultValue(true)]
		[Description("When saving the modified file system, ask the user for confirmation")]
		public bool ConfirmFileSaving 
		{
			// The setters here only change the in-memory settings object; nothing in this class
			// calls Save.
			set {Properties.Settings.Default.ConfirmFileSaving = value;}
			get {return Properties.Settings.Default.ConfirmFileSaving;}
		}

		// Option : Auto SaveAs
		[Category("General")]
		[DefaultValue(false)]
		[Description("Automatically save the file system file after each change")]
		public bool AutoFileSaving 
		{
			set {Properties.Settings.Default.AutoSave = value;}
			get {return Properties.Settings.Default.AutoSave;}
		}

		// Option : Registered extension
		[Category("General")]
		[DefaultValue(false)]
		[Description("Register the file extension (.ffs)\nDouble clicking such a file will start this application and open the file")]
		public bool Registered_Extension 
		{
			set 
			{
				// The flag is stored before the registry call, so it keeps the new value even if
				// registering or unregistering throws. Setting the same value again runs the
				// registry work again.
				Properties.Settings.Default.RegistredExtension = value;
				if(value == true)
					registerExt();
				else
					unRegisterExt();
			}
			// Returns the stored flag, not the live registry state; isRegistred checks the
			// registry itself.
			get {return Properties.Settings.Default.RegistredExtension;}
		}

		// Option : Stay on top
		[Category("General")]
		[DefaultValue(false)]
		[Description("The window will alway be visible, on top of other windows")]
		public bool StayOnTop
		{
			set 
			{
				Properties.Settings.Default.StayOnTop = value;
                // Applied to the form at once so the change shows without a restart.
                m_mainForm.TopMost = value;
			}
			get { return Properties.Settings.Default.StayOnTop; }
		}

		// Option : Remember last file
		[Category("General")]
		[DefaultValue(false)]
		[Description("Re-open the last file on next start\nOnly when starting the application without arguments")]
		public bool RememberLastFile
		{
			set 
			{
				Properties.Settings.Default.RememberLastFile = value;
			}
			get { return Properties.Settings.Default.RememberLastFile; }
		}

		// size unit 
		[Category("General")]
		[DefaultValue(EUnits.KBytes)]
		[Description("Unit for free/used space information")]
		[TypeConverter(typeof(EnumConverter))] 
		public EUnits Units 
		{
			set {Properties.Settings.Default.SizeUnit = (int)value;}
			// The cast does no range check: a stored 7 becomes an EUnits value with no named
			// member.
			get {return (EUnits)Properties.Settings.Default.SizeUnit;}
		}


		// double click bahaviour
		[Category("Mouse")]
		[DefaultValue(EDblClickAction.Extract)]
		[Description("Double click behaviour")]
		[TypeConverter(typeof(EnumConverter))] 
		public EDblClickAction DblClickAction 
		{
			set {Properties.Settings.Default.DblClickAction = (int)value;}
			get {return (EDblClickAction)Properties.Settings.Default.DblClickAction;}
		}

		// Confirmation : Delete
		[Category("File Delete")]
		[DefaultValue(true)]
		[Description("Ask for confirmation when deleting files from the file system")]
		public bool ConfirmDelete 
		{
			set {Properties.Settings.Default.ConfirmDelete = value;}
			get {return Properties.Settings.Default.ConfirmDelete;}
		}

		// Confirmation : Delete for each file when multiple files are selected
		[Category("File Delete")]
		[DefaultValue(false)]
		[Description("Ask for confirmation for each individual file when deleting multiple files from the file system")]
		public bool ConfirmEachDelete 
		{
			set {Properties.Settings.Default.ConfirmEachDelete = value;}
			get {return Properties.Settings.Default.ConfirmEachDelete;}
		}

		// Option : Extract path
		[Category("File Extract")]
		[DefaultValue(true)]
		[Description("When extracting files,  re-create the complete pathon the target directory")]
		public bool IncludeSubDiretories
		{
			set {Properties.Settings.Default.CreatePath = value;}
			get {return Properties.Settings.Default.CreatePath;}
		}

		// Extract recurse flag
		[Description("When extracting files, process all sub-directories")]
		[DefaultValue(true)]
		[Category("File Extract")]
		public bool ExtractRecurse 
		{
			set {Properties.Settings.Default.ExtractRecurse = value;}
			get {return Properties.Settings.Default.ExtractRecurse;}
		}

		// Option : Confirmation when overwriting
		[DefaultValue(true)]
		[Category("File Add")]
		[Description("When adding files ask confirmation before replacing existing files")]
		public bool ConfirmOverwriting 
		{
			set {Properties.Settings.Default.ConfirmOverwriting = value;}
			get {return Properties.Settings.Default.ConfirmOverwriting;}
		}

		// Option : Confirmation when renaming
		[DefaultValue(true)]
		[Category("File Add")]
		[Description("When adding badly formed files, ask confirmation before modifying file names")]
		public bool ConfirmRenaming 
		{
			set {Properties.Settings.Default.ConfirmChanging = value;}
			get {return Properties.Settings.Default.ConfirmChanging;}
		}

		// Option : Show the log view
		[DefaultValue(true)]
		[Category("Info View")]
		[Description("Display the Log view for progress informations")]
		public bool ShowInfoView 
		{
			set {Properties.Settings.Default.ShowInfoView = value;}
			get {return Properties.Settings.Default.ShowInfoView;}
		}
		
		// Clear the log view upon opening
		[Category("Info View")]
		[DefaultValue(false)]
		[Description("Clear the Log View every time you open a filesystem")]
		public bool ClearInfoViewOnOpen 
		{
			set {Properties.Settings.Default.ClearInfoViewOnOpen = value;}
			get {return Properties.Settings.Default.ClearInfoViewOnOpen;}
		}

		#region Registry handling methods
        // check if extension is registred 
		static public bool isRegistred()
		{
 			// Returns true only when both the .ffs key and the class key exist.
 			RegistryKey rk = Registry.ClassesRoot;
			bool bRet;

			try
			{
				// get application key
				RegistryKey key = rk.OpenSubKey(s_ext);
				if(key != null)
				{
					key.Close();
					// Only presence is tested; the .ffs default value and the command path are not
					// compared with this executable.
					key = rk.OpenSubKey(s_appName);
					bRet = (key != null);
					if(bRet)
						key.Close();
				}
				else
					bRet = false;
			}
			catch(Exception)
			{
				// Any failure, such as denied registry access, counts as not registered.
				bRet = false;
			}

			return bRet;
		}	

		# region regisrty management methods
        // create the full registry setup
		static private void registerExt()
		{
			// An empty value name addresses a key's default value.
			const string DEFAULT_CONTENT = "";
			RegistryKey rk = Registry.ClassesRoot;

			// create application key
			RegistryKey key = rk.CreateSubKey(s_appName);	//Shortcut to .ffs extension

			// set default value
			key.SetValue(DEFAULT_CONTENT, s_appDesc);

			// create sub keys
			RegistryKey subKey = key.CreateSubKey(@"shell\open\command");
			// Produces the executable path in quotes, followed by "%1". The shell replaces %1 with
			// the double-clicked file's path, and the quotes keep paths with spaces as single
			// arguments.
			subKey.SetValue(DEFAULT_CONTENT, String.Format("\"{0}\" \"%1\"", Application.ExecutablePath));
			subKey.Close();
			key.Close();

			// link extension to command name (should have been created in the beginning)
			subKey = rk.CreateSubKey(s_ext);
			// The extension key's default value names the class key, which is what routes .ffs
			// files to the command above.
			subKey.SetValue(DEFAULT_CONTENT, s_appName);
			subKey.Close();
		}

		static private void unRegisterExt()
		{
			RegistryKey rk = Registry.ClassesRoot;
			// The class key goes first; if this call throws, the .ffs key is left in place.
			rk.DeleteSubKeyTree(s_appName);
			rk.DeleteSubKeyTree(s_ext);
		}

		#endregion
		#endregion
	}
}
