/*
 * Drives an upgrade install of a web extension through a series of steps chosen by
 * PerformInstallationStep, and reports each step through the base class's started, done, progress
 * and error events. The pre-condition step reads the installed assembly version and refuses to
 * upgrade from anything below the minimum. Later steps move settings out of older web.config keys:
 * some become attributes or add elements of the quasaRo section, others go into the database
 * through a stored procedure. Every key that is moved or dropped is queued in
 * _removeConfigurationData and deleted only in the RemoveUnusedConfig step, so the configuration
 * steps must run on the same instance before that step. DataFactory.Instance is state shared
 * across the steps and carries the installer, the detected version and the connection strings.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using QuasaRo.Installation.Classes;
using Meridium.Installation;
using Meridium.Installation.Event;
using Microsoft.Win32;

namespace QuasaRo.Installation
{
	/// <summary>
	/// Installer for QuasaRo
	/// </summary>
	public class QuasaRoInstallation : InstallationBaseClass
	{
		#region privates

		/// <summary>
		/// XPath of the quasaRo section element, without a leading slash; the attribute get and set
		/// calls use it as the element that carries moved settings as attributes.
		/// </summary>
		private const string WebConfigSectionBasePath = "configuration/se.meridium.epiServer.extensions/quasaRo";

		/// <summary>
		/// Strings queued for deletion from web.config, both plain setting names and XPaths. The
		/// configuration steps and the move helpers fill it, and the RemoveUnusedConfig step reads
		/// it in order; entries can repeat, and each occurrence leads to its own removal call.
		/// </summary>
		private readonly ArrayList _removeConfigurationData = new ArrayList();

		/// <summary>
		/// Lazy caches behind the two properties below; both are null until first read.
		/// </summary>
		private Version _minUpgradeVersion;
		private string _minUpgradeVersionString;

		#endregion

		#region Private Properties

		/// <summary>
		/// Minimum QuasaRo version that you can upgrade from.
		/// For example 2.0 or 1.2
		/// </summary>
		private Version MinUpgradeVersion
		{
			get
			{
				return _minUpgradeVersion ?? (_minUpgradeVersion = new System.Version(2, 2, 0, 0));
			}
		}

		/// <summary>
		/// MinUpgradeVersion as a string representing Major and Minor version.
		/// For example "2.0" or "6.7"
		/// </summary>
		private string MinUpgradeVersionString
		{
			get
			{
				return _minUpgradeVersionString ?? (_minUpgradeVersionString = MinUpgradeVersion.ToString(2));
			}
		}

		#endregion

		/// <summary>
		/// Method that executes an installation step
		/// </summary>
		/// <param name="step">The step to execute</param>
		public override void PerformInstallationStep(InstallationProcedureSteps step)
		{
			// One event-args object is reused through a step, so later Started and Done calls in
			// the same step carry whatever Title, Success and Message were last set on it.
			var eSetVar = new InstallationStepEventArgs();

			// Registers this instance on the shared singleton on every step, so code reached
			// through DataFactory can call back into the installer.
			DataFactory.Instance.Installer = this;

			switch (step)
			{
				case InstallationProcedureSteps.CheckPreConditions:
					eSetVar.Title = "Checking pre-conditions";
					eSetVar.Success = false;
					OnInstallationStepStarted(eSetVar);

					// Null here marks the installed version as unknown. It stays null when the
					// folder or the assembly is missing or when the load fails.
					DataFactory.Instance.CurrentVersion = null;
					var di = new DirectoryInfo(InstallationHelper.PhysicalPath);
					if (di.Exists)
					{
						var fiImageStoreNet = new FileInfo(di.FullName + @"\bin\ImageStoreNET.dll");
						if (fiImageStoreNet.Exists)
						{
							// Copy ImageStoreNet.dll to executing path (which is not www folder)
							var currentFile = new FileInfo(Application.ExecutablePath);
							// The copy is named from the current tick count, so each run loads a
							// fresh file. An assembly loaded with LoadFile stays loaded with its
							// file locked for the life of the process, and the unique name keeps
							// repeated checks from colliding with that copy.
							var fi =
								new FileInfo(currentFile.Directory.FullName + @"\" + DateTime.Now.Ticks + ".dll");
							fiImageStoreNet.CopyTo(fi.FullName, true);
							fi.Refresh();

							try
							{
								// Open ImageStore in non www-folder
								Assembly assembly = Assembly.LoadFile(fi.FullName);
								if (assembly != null)
								{
									Version version = assembly.GetName().Version;
									DataFactory.Instance.CurrentVersion = version;
									if (version < MinUpgradeVersion)
									{
										var e = new AdvancedInstallationStepEventArgs();
										var message = new BackgroundWorkerMessage();
										e.BackgroundWorkerMessage = message;
										message.MessageType =
											Meridium.Installation.Event.MessageTypes.UiLoadException;
										e.Success = false;
										message.Success = false;
										e.Title = "Can not upgrade from versions prior to " +
										          MinUpgradeVersionString;
										message.Title = "Can not upgrade from versions prior to " +
										                MinUpgradeVersionString;
										e.Message = "This installation can not be done on QuasaRo installations " +
										            "previous to version " + MinUpgradeVersionString +
										            Environment.NewLine + "Your current version is " +
										            version.ToString(4) + Environment.NewLine +
										            "Please upgrade to version " + MinUpgradeVersionString +
										            " first, then re-run this installation.";
										message.Message = e.Message;
										// The advanced args replace the shared object so that the
										// done event carries the background-worker message.
										eSetVar = e;
										OnInstallationStepDone(eSetVar);
										// This break leaves the whole switch, so the connection
										// strings below are not filled for a refused upgrade.
										break;
									}

									var ver21 = new Version(2, 1);
									// Any version reaching this point is already at least 2.2, so
									// the flag is set whenever the version check passes.
									if (version >= ver21)
									{
										DataFactory.Instance.IsUpgradeFrom2_1 = true;
									}
								}
							}
							catch (Exception x)
							{
								// A failed load is only logged; CurrentVersion stays null and the
								// step goes on to the connection strings.
								Log.Error("Error checking previous version of IV", x);
							}
						}
					}
					try
					{
						// Both connection strings are kept on the shared factory for the later
						// database and user steps.
						DataFactory.Instance.IVConnectionString =
							InstallationHelper.CustomDatabaseConnectionString;
						DataFactory.Instance.EPiConnectionString = EPiServer.Installation.DataFactory.Instance.GetEPiConnection();
						eSetVar.Success = true;
						eSetVar.Message = "OK";
						OnInstallationStepDone(eSetVar);
					}
					catch (Exception x)
					{
						// The exception text is passed to the done event as its message.
						Log.Error("Error upgrading", x);
						eSetVar.Success = true;
						eSetVar.Message = x.Message;
						OnInstallationStepDone(eSetVar);
					}
					break;

				// This step raises no started or done events; it only rewrites configuration and
				// queues removals.
				case InstallationProcedureSteps.UpdateConfiguration:

					// The section declaration is merged before any values move, so the quasaRo
					// element the values go into is a declared section.
					InstallationHelper.WebConfigurationUtil.MergeXmlData(
						@"
					<configuration>
						<configSections>
							<sectionGroup name=""se.meridium.epiServer.extensions"">
								<section name=""quasaRo"" type=""ImageStoreNET.Classes.Data.QuasaRoConfigurationSection, ImageStoreNET"" allowLocation=""true"" allowDefinition=""Everywhere"" _valueAttributes=""type,allowLocation,allowDefinition""/>
							</sectionGroup>
						</configSections>
				</configuration>
				");
					// Each call copies the value of an old add element into an attribute of the
					// same name on the quasaRo element. False keeps any attribute already present,
					// so rerunning the step leaves earlier values alone.
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='QuasaRoConnStr']/@value",
						"QuasaRoConnStr", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='WebServiceURL']/@value",
						"WebServiceURL", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='ImagePathOriginal']/@value",
						"ImagePathOriginal", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='ShoppingOrderPath']/@value",
						"ShoppingOrderPath", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='AdminGroups']/@value",
						"AdminGroups", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='EditorGroups']/@value",
						"EditorGroups", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='CrawlerUserAgents']/@value",
						"CrawlerUserAgents", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='CacheDebugFile']/@value",
						"CacheDebugFile", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='EXIFCharTranslation']/@value",
						"EXIFCharTranslation", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='DisableCache']/@value",
						"DisableCache", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='CacheTimeout']/@value",
						"CacheTimeout", false
						);
					MoveConfigurationValueToConfigSectionAsAttribute(
						"/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='WebServiceIsOnDedicatedServer']/@value",
						"WebServiceIsOnDedicatedServer", false
						);

					// The old add elements are only queued here and stay readable until the
					// RemoveUnusedConfig step; the EditConfiguration step relies on this when it
					// reads QuasaRoConnStr. DebugErrorLog is dropped without being moved.
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='QuasaRoConnStr']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='WebServiceURL']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='ImagePathOriginal']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='ShoppingOrderPath']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='AdminGroups']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='EditorGroups']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='CrawlerUserAgents']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='DebugErrorLog']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='CacheDebugFile']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='EXIFCharTranslation']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='CacheTimeout']");
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='WebServiceIsOnDedicatedServer']");

					break;

				case InstallationProcedureSteps.EditConfiguration:

					eSetVar.Title = "Update configuration";
					eSetVar.Success = false;
					OnInstallationStepStarted(eSetVar);

					// Reads the connection string from the add element, which still exists because
					// removal is deferred. Failures to open the connection are caught per setting
					// inside MoveConfigurationValueToDatabase.
					var connectionString = InstallationHelper.WebConfigurationUtil.GetApplicationSetting(
						"configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='QuasaRoConnStr']/@value"
						);

					// All the database moves below share one connection object; each move opens
					// and closes it, so none leaves it open for the next.
					var con = new SqlConnection(connectionString);

					// Single-name calls keep the key name, while two-name calls rename it; for
					// example, QuasaRoAdminGroup becomes the AdminGroups add element in the
					// section.
					MoveConfigurationValueToConfigSection("WS");
					MoveConfigurationValueToConfigSection("ImagePathOriginal");
					MoveConfigurationValueToConfigSection("ShoppingOrderPath");

					MoveConfigurationValueToConfigSection("QuasaRoAdminGroup", "AdminGroups");
					MoveConfigurationValueToConfigSection("QuasaRoEditorGroup", "EditorGroups");

					// Each value goes into the database through spSetSystemSettings, and the old
					// key is queued for removal only if that call succeeded.
					MoveConfigurationValueToDatabase(con, "NumberOfImagesOnPage");
					MoveConfigurationValueToDatabase(con, "SmallThumbnailWidth");
					MoveConfigurationValueToDatabase(con, "BigThumbnailWidth");
					MoveConfigurationValueToDatabase(con, "UseProxy");
					MoveConfigurationValueToDatabase(con, "EnableShoppingOrderCD");
					MoveConfigurationValueToDatabase(con, "QuasaRoEmailFromAdress", "EmailFromAdress");
					MoveConfigurationValueToDatabase(con, "ISMaxDowloadSize", "MaxDowloadSize");
					MoveConfigurationValueToDatabase(con, "ISFinishedOrdersRemoveAfterDays", "FinishedOrdersRemoveAfterDays");
					MoveConfigurationValueToDatabase(con, "EnableEPiImageSelector");
					MoveConfigurationValueToDatabase(con, "LogErrorInEventLog");
					MoveConfigurationValueToDatabase(con, "ImportFolder");
					MoveConfigurationValueToDatabase(con, "TempTimeout");

					MoveConfigurationValueToDatabase(con, "QuasaRo_ImageMaskSettings", "ImageMaskSettings");

					MoveConfigurationValueToDatabase(con, "MaxImageWidth");
					MoveConfigurationValueToDatabase(con, "MaxImageHeight");
					MoveConfigurationValueToDatabase(con, "AllowOverrideMaxImageSize");

					MoveConfigurationValueToDatabase(con, "UseOldActiveXImageEditor");
					MoveConfigurationValueToDatabase(con, "UseOldActiveXUploadComponent");
					MoveConfigurationValueToDatabase(con, "AllowOldActiveXUploadComponentToggle");

					// These keys are removed without their values being moved anywhere.
					_removeConfigurationData.Add("DefaultFormat");
					_removeConfigurationData.Add("ImageStoreVirtual");
					_removeConfigurationData.Add("ImagePathTemp");
					_removeConfigurationData.Add("ImagePathStore");
					_removeConfigurationData.Add("ShoppingZipPath");
					_removeConfigurationData.Add("ISLicensedCompany");
					_removeConfigurationData.Add("ISLicensedTo");
					_removeConfigurationData.Add("ISLicenseKey");
					_removeConfigurationData.Add("ISLicenseExpires");

					_removeConfigurationData.Add("ImageStoreNET.ImageWS.ImageService");
					_removeConfigurationData.Add("ImageStoreNET.DatabaseWS.DatabaseService");
					_removeConfigurationData.Add("ImageStoreURL");
					_removeConfigurationData.Add("EditorDefaultImageFormat");
					_removeConfigurationData.Add("EditorDefaultImageWidth");
					_removeConfigurationData.Add("EditorDefaultImageHeight");

					// The WS add element, written into the section by the first move above, is
					// queued for removal as well.
					_removeConfigurationData.Add("/configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='WS']");

					eSetVar.Success = true;
					OnInstallationStepDone(eSetVar);
					break;

				case InstallationProcedureSteps.MoveSeAlteTecDll:
					// Errors are reported inside the method through the error event rather than
					// thrown.
					MoveSeAlteTecDll();
					break;

				case InstallationProcedureSteps.ConvertDatabase:

					eSetVar.Title = "Converting database and userinformation";
					eSetVar.Success = false;
					OnInstallationStepStarted(eSetVar);
					try
					{
						// The converter receives this installer instance, and the string it
						// returns is appended to the success message.
						var ct = new ConversionUtil(this);
						var ret = ct.ConvertDatabase();
						eSetVar.Message = "Conversion was done successfully! " + ret;
						eSetVar.Success = true;
						OnInstallationStepDone(eSetVar);
					}
					catch (Exception ex)
					{
						// A failed conversion is logged and reported as a failed step; nothing is
						// rethrown, so the method returns normally.
						Log.Error("Conversion failed: ", ex);
						eSetVar.Message = "Conversion failed: " + ex.Message;
						eSetVar.Success = false;
						OnInstallationStepDone(eSetVar);
					}
					break;

				case InstallationProcedureSteps.SetInitialViewRights:
					// The key is opened read-only and is null when IIS is not installed; in that
					// case the prompt below still runs.
					RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false);
					try
					{
						if (key != null)
						{
							// A missing MajorVersion value defaults to 9999 and counts as a newer
							// server; a value that is not an integer makes the cast throw.
							var majVersion = (int) key.GetValue("MajorVersion", 9999);
							if (majVersion <= 6 /*IIS 6 and lower*/)
							{
								break; //don't bother with this step, probably running from console runner
							}
						}
					}
					finally
					{
						// The finally block also runs on the early break above, so the key is
						// disposed on every path.
						if (key != null)
						{
							key.Dispose();
						}
					}
					// If any view rights already exist, an earlier choice stands and the user is
					// not asked again.
					if (DataFactory.Instance.HasAnyViewRights())
					{
						break;
					}
					var rightsMessage =
						"IMPORTANT! In this version of QuasaRo a user must be authorized " +
						"to view images. Rights are set on albums. If no view rights are set, " +
						"no one will be able to see any images at all." +
						Environment.NewLine +
						Environment.NewLine +
						"You can choose to authorize everyone to view images to imitate how older versions " +
						"of QuasaRo work. Otherwise only administrators will have view rights by default. " +
						"The rights can always be changed at any time from within QuasaRo." +
						Environment.NewLine +
						Environment.NewLine +
						"Click Yes to authorize everyone to view images in all albums. " +
						"Click No to only authorize administrators. " +
						"Chose Cancel to not set any rights at all.";
					// Modal dialog; the step blocks until the user answers.
					var result = MessageBox.Show(rightsMessage, "Set view rights", MessageBoxButtons.YesNoCancel,
					                             MessageBoxIcon.Question);
					eSetVar.Success = false;
					eSetVar.Title = "Set view rights";
					if (result == DialogResult.Yes)
					{
						DataFactory.Instance.SetViewRightsForGroup("Everyone");
						eSetVar.Success = true;
						eSetVar.Message = "View rights were set for everyone";
					}
					else if (result == DialogResult.No)
					{
						var groups =
							InstallationHelper.WebConfigurationUtil.GetApplicationSettingAttribute(
								WebConfigSectionBasePath, "AdminGroups");
						if (string.IsNullOrEmpty(groups))
						{
							groups = "Administrators";
						}
						// The list is split on commas only, with no trimming. "Admins,,Web Admins"
						// gives two calls, for "Admins" and "Web Admins", while "A, B" passes " B"
						// with its leading space.
						var groupArray = groups.Split(new[] {','});
						foreach (var group in groupArray)
						{
							if (!string.IsNullOrEmpty(group))
							{
								DataFactory.Instance.SetViewRightsForGroup(group);
							}
						}
						eSetVar.Success = true;
						eSetVar.Message = "View rights were set for administrators";
					}
					else
					{
						// Cancel, or closing the dialog, leaves Success false.
						eSetVar.Message = "Operation was cancelled. No view rights have been set.";
					}
					OnInstallationStepDone(eSetVar);
					break;

				case InstallationProcedureSteps.RemoveUnusedConfig:
					eSetVar.Title = "Clean up web.config";
					eSetVar.Success = false;
					OnInstallationStepStarted(eSetVar);
					// Entries are removed in the order the earlier steps queued them; on an
					// instance where those steps did not run, the list is empty and nothing is
					// removed.
					foreach (var configKey in _removeConfigurationData)
					{
						var keyName = configKey.ToString();
						InstallationHelper.WebConfigurationUtil.RemoveApplicationSettings(keyName);
					}

					#region UseLegacyUrls

					// Runs after the cleanup, so it reads the section as it stands once the old
					// keys are gone.
					SetUseLegacyUrls();

					#endregion

					eSetVar.Success = true;
					OnInstallationStepDone(eSetVar);

					// Set again here because the pre-condition step may not have run on this
					// instance, or may have stopped before setting it.
					DataFactory.Instance.IVConnectionString = InstallationHelper.CustomDatabaseConnectionString;

					//Support for users in multiple UserProviders (usernames within the same provider must be unique) 
					//Only do the conversion if the QuasaRo Users table exists
					if (DataFactory.Instance.IsUsersTableExists)
					{
						try
						{
							// The server connection string is fetched only if no earlier step
							// stored one.
							if (string.IsNullOrEmpty(DataFactory.Instance.EPiConnectionString))
							{
								DataFactory.Instance.EPiConnectionString =
									EPiServer.Installation.DataFactory.Instance.GetEPiConnection();
							}

							eSetVar.Title = "Checking users";
							eSetVar.Success = false;
							OnInstallationStepStarted(eSetVar);

							// Duplicates are removed before conversion. If either call throws, the
							// rest of the block is skipped, so users are not converted after a
							// failed duplicate check.
							RemoveDuplicateUsers();

							eSetVar.Success = true;
							OnInstallationStepDone(eSetVar);

							eSetVar.Success = true;
							eSetVar.Title = "Converting users";
							eSetVar.Success = false;
							OnInstallationStepStarted(eSetVar);

							ConvertUsers();

							eSetVar.Success = true;
							OnInstallationStepDone(eSetVar);
						}
						catch (Exception ex)
						{
							Log.Error("Error removing duplicate users in database", ex);
							eSetVar.Success = false;
							eSetVar.Message = ex.Message;
							OnInstallationStepDone(eSetVar);
						}

						eSetVar.Success = true;
					}
					eSetVar.Title = "Checking if image conversion is done on an external site";
					eSetVar.Success = false;
					OnInstallationStepStarted(eSetVar);
					// A non-empty ImageConverterWsUrl attribute marks image conversion on another
					// site, and the reminder goes out as an AfterUpdate message.
					if (!String.IsNullOrEmpty(
						InstallationHelper.WebConfigurationUtil.GetApplicationSettingAttribute(
							WebConfigSectionBasePath, "ImageConverterWsUrl")))
					{
						var message2 = new BackgroundWorkerMessage();
						message2.MessageType = MessageTypes.AfterUpdate;
						message2.Success = false;
						message2.Title = "Image conversion on an external site";
						message2.Message =
							"Image conversion is done on an external site. Remember to copy updated files from the folder ./ImageStoreNET/ImageConverter/ to the external web site. " +
							Environment.NewLine + Environment.NewLine +
							"Note! Since QuasaRo v3.4, 64bit support is included and no external site for image conversion is needed for 64bit websites.";
						SendMessage(message2);

						eSetVar.Message =
							"Remember to copy updated files from the folder ./ImageStoreNET/ImageConverter/ to the external web site.";
					}

					eSetVar.Success = true;
					OnInstallationStepDone(eSetVar);
					// A failure to open the notes file is only logged. RunProgram waits for the
					// started process to exit before the step returns.
					try
					{
						RunProgram(Application.StartupPath + @"\Files\www\ImageStoreNET\whatsNew.txt",
						           null,
						           ProcessWindowStyle.Normal);
					}
					catch (Exception ex)
					{
						Log.Error("Error checking whatsNew.txt file", ex);
					}

					break;
			}
		}

		/// <summary>
		/// Convenience overload that uses the same name for old and new and does not overwrite.
		/// </summary>
		private void MoveConfigurationValueToConfigSection(string name)
		{
			MoveConfigurationValueToConfigSection(name, name, false);
		}

		private void MoveConfigurationValueToConfigSection(string oldName, string newName)
		{
			MoveConfigurationValueToConfigSection(oldName, newName, false);
		}

		private void MoveConfigurationValueToConfigSection(string oldName, string newName, bool overWrite)
		{
			// Null means the old setting is absent, and then nothing is moved or queued.
			var val = InstallationHelper.WebConfigurationUtil.GetApplicationSetting(oldName);
			if (val != null)
			{
				// The old key is queued before the target check, so it is removed even when the
				// target already holds a value. Example: with both WS and the section's WS add
				// element present and overWrite false, the section keeps its value and the old WS
				// key is removed.
				_removeConfigurationData.Add(oldName);

				// The target is an add element in the quasaRo section, keyed by the new name.
				var nameLocation =
					"configuration/se.meridium.epiServer.extensions/quasaRo/add[@key='" + newName + "']/@value";
				if (!overWrite)
				{
					var nameVal = InstallationHelper.WebConfigurationUtil.GetApplicationSetting(nameLocation);
					if (nameVal != null)
					{
						return; //Already done
					}
				}
				InstallationHelper.WebConfigurationUtil.SetApplicationSetting(nameLocation, val);
			}
		}

		/// <summary>
		/// This works like MoveConfigurationValueToConfigSection, but the target is an attribute on
		/// the quasaRo section element, not an add element.
		/// </summary>
		private void MoveConfigurationValueToConfigSectionAsAttribute(string oldName, string newName, bool overWrite)
		{
			// Same pattern as the add-element move: an absent old value does nothing, the old path
			// is queued before the target check, and an existing attribute is kept unless
			// overWrite is true.
			var val = InstallationHelper.WebConfigurationUtil.GetApplicationSetting(oldName);
			if (val != null)
			{
				_removeConfigurationData.Add(oldName);
				if (!overWrite)
				{
					var nameVal =
						InstallationHelper.WebConfigurationUtil.GetApplicationSettingAttribute(
							WebConfigSectionBasePath, newName);
					if (nameVal != null)
					{
						return; //Already done
					}
				}
				InstallationHelper.WebConfigurationUtil.SetApplicationSettingAsAttribute(
					WebConfigSectionBasePath, newName, val);
			}
		}

		private void MoveConfigurationValueToDatabase(SqlConnection con, string name)
		{
			MoveConfigurationValueToDatabase(con, name, name);
		}

		private void MoveConfigurationValueToDatabase(SqlConnection con, string oldName, string newName)
		{
			var val = InstallationHelper.WebConfigurationUtil.GetApplicationSetting(oldName);
			if (val != null)
			{
				// Set only after ExecuteNonQuery returns, so any failure in setting up the
				// command, opening the connection or running the call leaves the old key in
				// web.config.
				bool movedToDb = false;
				try
				{
					// The stored procedure receives the new name and the value read from the old
					// key.
					var cmd = new SqlCommand("spSetSystemSettings", con) {CommandType = CommandType.StoredProcedure};
					cmd.Parameters.AddWithValue("@name", newName);
					cmd.Parameters.AddWithValue("@value", val);
					con.Open();
					cmd.ExecuteNonQuery();

					movedToDb = true;
				}
				catch (Exception ex)
				{
					//Kan inte sätta systemsetting i db. failin der.
					Log.Error("Error setting system setting in DB. Can't set the system setting " + newName +
					          " to the db.", ex);
					// The error is raised as an event rather than thrown, so the remaining
					// settings are still tried.
					OnErrorOccuredInInstallation(new InstallationStepEventArgs(
					                             	"Error setting system setting in DB",
					                             	false,
					                             	"Can't set the system setting " + newName + " to the db." + "\n" +
					                             	ex.Message));
				}
				finally
				{
					// Closing here lets the next call open the same connection again; Close on a
					// connection that never opened does nothing.
					con.Close();
				}
				// Only settings stored in the database are queued for removal, so a failed one
				// stays in web.config for a later run.
				if (movedToDb)
				{
					_removeConfigurationData.Add(oldName);
				}
			}
		}

		/// <summary>
		/// Sets UseLegacyUrls to "true" only when the attribute is absent or empty and the registry
		/// reports IIS 6 or lower. An existing value is never changed, and a missing key or a newer
		/// version leaves the attribute unset.
		/// </summary>
		private static void SetUseLegacyUrls()
		{
			//IIS 7 is default
			var useLegacyUrlsAtt = InstallationHelper.WebConfigurationUtil.GetApplicationSettingAttribute(
				WebConfigSectionBasePath, "UseLegacyUrls");
			if (string.IsNullOrEmpty(useLegacyUrlsAtt))
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false);
				using (key)
				{
					if (key != null)
					{
						// A missing MajorVersion defaults to 9999, which leaves the attribute
						// unset.
						var majVersion = (int) key.GetValue("MajorVersion", 9999);
						if (majVersion <= 6)
						{
							InstallationHelper.WebConfigurationUtil.SetApplicationSettingAsAttribute(
								WebConfigSectionBasePath, "UseLegacyUrls", "true");
						}
					}
				}
			}
		}

		#region Methods

		private static bool IsImageEffectsInstalled()
		{
			try
			{
				// Only the presence of the class key is checked, and nothing is read from it. Any
				// exception is logged as a warning and treated as not installed.
				RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\{FB78F379-28D7-4DAE-8CDF-8DEC8B37DBE3}");
				if (key != null)
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Error checking if imageeffects is installed", ex);
			}
			return false;
		}

		/// <summary>
		/// Converts a hexString i.e. 0x9F,6E into a byte array
		/// </summary>
		/// <param name="hexString"></param>
		/// <returns></returns>
		private static byte[] ConvertHexString(string hexString)
		{
			// Each comma-separated piece must be bare hex digits for byte.Parse with HexNumber. An
			// empty piece, such as one after a trailing comma, throws FormatException, and a value
			// above FF throws OverflowException.
			string[] hexValuesSplit = hexString.Split(',');
			// One byte per piece, so the array length is the number of commas plus one.
			byte[] bytes = new byte[hexValuesSplit.Length];

			int i = 0;
			foreach (string hex in hexValuesSplit)
			{
				// Convert the number expressed in base-16 to an integer.
				bytes[i++] = byte.Parse(hex, NumberStyles.HexNumber);
			}

			return bytes;
		}

		/// <summary>
		/// Overload with no arguments and a hidden window.
		/// </summary>
		private static void RunProgram(string filename)
		{
			RunProgram(filename, null, ProcessWindowStyle.Hidden);
		}

		/// <summary>
		/// Arguments are set only when given, and WaitForExit makes the call block until the
		/// started process ends.
		/// </summary>
		private static void RunProgram(string filename, string arg, ProcessWindowStyle style)
		{
			var p = new Process {StartInfo = {FileName = filename}};
			if (arg != null)
			{
				p.StartInfo.Arguments = arg;
			}
			p.StartInfo.WindowStyle = style;
			p.Start();
			p.WaitForExit();
		}

		private void MoveSeAlteTecDll()
		{
			try
			{
				// The source is the DLL directly in the site's bin folder; nothing happens if it
				// is absent.
				var fileEpiNextVersion = new FileInfo(InstallationHelper.PhysicalPath + "\\bin\\Se.AlteTec.dll");
				if (fileEpiNextVersion.Exists)
				{
					//Move Se.AlteTec.dll to its own folder below bin, overwriting an existing file.
					var fileEpiNextVersionDest =
						new FileInfo(InstallationHelper.PhysicalPath +
						             "\\bin\\Se.AlteTec\\Se.AlteTec.dll");
					// Attributes are reset to Normal before deleting so that a read-only file can
					// be removed; Refresh updates the cached Exists state.
					if (fileEpiNextVersionDest.Exists)
					{
						fileEpiNextVersionDest.Attributes = FileAttributes.Normal;
						fileEpiNextVersionDest.Delete();
						fileEpiNextVersionDest.Refresh();
					}
					// Create does nothing when the folder already exists.
					fileEpiNextVersionDest.Directory.Create();
					fileEpiNextVersion.Attributes = FileAttributes.Normal;
					// The file is copied and then deleted rather than moved; if the delete fails,
					// the copy stays in place and the error goes to the catch below.
					fileEpiNextVersion.CopyTo(fileEpiNextVersionDest.FullName);
					fileEpiNextVersion.Delete();
					fileEpiNextVersion.Refresh();
				}
			}
			catch (Exception ex)
			{
				Log.Error("Unable to move Se.AlteTec.dll to core folder.", ex);
				// Reported through the error event with the stack trace and not rethrown, so the
				// step returns normally.
				OnErrorOccuredInInstallation(new InstallationStepEventArgs(
				                             	"Unable to move Se.AlteTec.dll to core folder.",
				                             	false,
				                             	"Error: " + ex.Message + "\n" + ex.StackTrace));
			}
		}

		/// <summary>
		/// Thin wrappers over the shared factory, which the RemoveUnusedConfig step calls in this
		/// order.
		/// </summary>
		private static void RemoveDuplicateUsers()
		{
			DataFactory.Instance.RunUserFix();
		}

		private static void ConvertUsers()
		{
			DataFactory.Instance.ConvertUsers();
		}

		#endregion

		/// <summary>
		/// Wraps a background-worker message in advanced event args with the same title, success
		/// and text, and raises it as a progress message rather than as a step result.
		/// </summary>
		internal void SendMessage(BackgroundWorkerMessage message)
		{
			var args = new AdvancedInstallationStepEventArgs(message.Title, message.Success, message.Message, message);
			OnInstallationProgressMessage(args);
		}
	}
}
