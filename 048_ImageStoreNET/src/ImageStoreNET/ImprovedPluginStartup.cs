/*
 * Tracks which image-store images each page version references and keeps image URLs in page HTML
 * in step with the sizes the editor set. Initialize subscribes to page create, save and delete
 * events, the URL and HTML rewrite hooks, and data import/export property events. Mirroring events
 * are reached by reflection and attached only when ExportQuasaRoProperties is set; Uninitialize
 * detaches the same delegates. On save, img src URLs in long-string properties are rewritten with
 * width and height. The saved page's properties are then scanned, and the stored reference list
 * for that page version is replaced. NotifyListeners spreads cache changes to other servers and to
 * configured remote sites, and RemoteEventRaised applies incoming changes to the local cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using log4net;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.Web;
using EPiServer.Enterprise;
using EPiServer.Enterprise.Mirroring;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using ImageStoreNET.Developer.WebControls;
using ImageStoreNET.Classes.Util;
using EPiServer.Events.Remote;
using EPiServer.Events;
using EPiServer.Events.Clients;
using ImageStoreNET.WS;
using ImageStoreNET.Classes.Data;
using Meridium.Text;
using Meridium.Web.MILHtml;
using Meridium.Web.HTMLElements;
using ImageStoreNET.CMS;
using EPiServer.Framework;
using ImageStoreNET.Services;
using EPiServer.Framework.Initialization;

namespace ImageStoreNET
{
	/// <summary>
	/// The framework calls Initialize at startup and Uninitialize at shutdown, and this module runs
	/// only after InitializationModule has run.
	/// </summary>
	[InitializableModule]
	[ModuleDependency(typeof (InitializationModule))]
	public class ImprovedPluginStartup : IInitializableModule
	{
		/// <summary>
		/// Log entries are written under the PluginStartup type's name, not this class's.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger(typeof (PluginStartup));

		/// <summary>
		/// Every server uses the same fixed id, so Event.Get returns the same remote event channel
		/// on each of them and they receive each other's cache notifications.
		/// </summary>
		public static readonly Guid RemoteEventId = new Guid("{387D77E5-129F-49EC-A360-99D1D8AC89A9}");

		/// <summary>
		/// Stays null unless remote events were enabled during Initialize; NotifyListeners checks
		/// for null before raising.
		/// </summary>
		public static Event RemoteEvent { get; set; }

		/// <summary>
		/// The delegate instances are stored so that the exact object added to the mirroring events
		/// by reflection can be passed again to RemoveEventHandler.
		/// </summary>
		private EventHandler<TransformPropertyEventArgs> _dataExporterExportPropertyHandler;
		private EventHandler<TransformPropertyEventArgs> _dataImporterImportPropertyHandler;

		/// <summary>
		/// Created lazily by ImagesService and shared by all instances, because the field is
		/// static.
		/// </summary>
		private static UsedImagesProvider _imagesService;
		/// <summary>
		/// Created lazily by MirroringHandler; both the import and the export forwarders call into
		/// it.
		/// </summary>
		private QuasaRo.EPiServer6.Data.Mirroring _mirroringHandler;
		/// <summary>
		/// Holds the reflected event lookups, cached after their first successful access.
		/// </summary>
		private EventInfo _exportPropertyEvent;
		private EventInfo _importPropertyEvent;
		/// <summary>
		/// Holds the mirroring exporter and importer created by reflection. The handlers are
		/// attached to events on these particular instances.
		/// </summary>
		private object _mirroringDataExporterObj;
		private object _mirroingDataImporterObj;
		private Assembly _ePiServerEnterpriseAssembly;

		private static UsedImagesProvider ImagesService
		{
			get { return _imagesService ?? (_imagesService = new UsedImagesProvider()); }
		}

		public QuasaRo.EPiServer6.Data.Mirroring MirroringHandler
		{
			get { return _mirroringHandler ?? (_mirroringHandler = new QuasaRo.EPiServer6.Data.Mirroring()); }
		}

		#region Mirroring events

		/// <summary>
		/// Resolves the ExportPropertyEvent event on MirroringDataExporter by name. If the type is
		/// not found, GetEvent is called on null, and that failure is rethrown wrapped. If the
		/// event is not found, null is cached, so the lookup runs again on the next access.
		/// </summary>
		private EventInfo ExportPropertyEvent
		{
			get
			{
				if (_exportPropertyEvent == null)
				{
					try
					{
						var assembly = Assembly.Load("EPiServer.Enterprise");
						var type = assembly.GetType("EPiServer.Enterprise.Mirroring.MirroringDataExporter");
						_exportPropertyEvent = type.GetEvent("ExportPropertyEvent");

					}
					catch (Exception e)
					{
						throw new Exception("Error initializing ExportPropertyEvent in PluginStartup", e);
					}
				}

				return _exportPropertyEvent;
			}
		}

		/// <summary>
		/// Same lookup as ExportPropertyEvent, but for MirroringDataImporter and its
		/// ImportPropertyEvent.
		/// </summary>
		private EventInfo ImportPropertyEvent
		{
			get
			{
				if (_importPropertyEvent == null)
				{
					try
					{
						var assembly = Assembly.Load("EPiServer.Enterprise");
						var type = assembly.GetType("EPiServer.Enterprise.Mirroring.MirroringDataImporter");
						_importPropertyEvent = type.GetEvent("ImportPropertyEvent");

					}
					catch (Exception e)
					{
						throw new Exception("Error initializing ImportPropertyEvent in PluginStartup", e);
					}
				}

				return _importPropertyEvent;
			}
		}


		/// <summary>
		/// Builds the exporter through the constructor that takes exactly a DestinationFactory. If
		/// no such constructor exists, Invoke is called on null and the error comes back wrapped.
		/// The instance is cached, so Uninitialize removes the handler from the same object.
		/// </summary>
		private object MirroringDataExporterObj
		{
			get
			{
				if (_mirroringDataExporterObj == null)
				{
					try
					{
						var exporterType = EPiServerEnterpriseAssembly.GetType("EPiServer.Enterprise.Mirroring.MirroringDataExporter");
						var destinationFactory = new DestinationFactory();
						var parameterTypes = new[] {destinationFactory.GetType()};
						ConstructorInfo exporterConstructor = exporterType.GetConstructor(parameterTypes);
						object[] parameters = new object[] {destinationFactory};
						_mirroringDataExporterObj = exporterConstructor.Invoke(parameters);

					}
					catch (Exception e)
					{
						throw new Exception("Error initializing MirroringDataExporterObj in PluginStartup", e);
					}
				}

				return _mirroringDataExporterObj;
			}
		}

		/// <summary>
		/// Uses the parameterless constructor. Unlike the exporter, a failure here is not wrapped,
		/// so it propagates unchanged.
		/// </summary>
		private object MirroringDataImporterObj
		{
			get
			{
				if (_mirroingDataImporterObj == null)
				{
					var importType = EPiServerEnterpriseAssembly.GetType("EPiServer.Enterprise.Mirroring.MirroringDataImporter");
					_mirroingDataImporterObj = Activator.CreateInstance(importType);
				}

				return _mirroingDataImporterObj;
			}
		}

		/// <summary>
		/// Loads EPiServer.Enterprise by name on first use and caches the assembly.
		/// </summary>
		private Assembly EPiServerEnterpriseAssembly
		{
			get
			{
				return _ePiServerEnterpriseAssembly ??
				       (_ePiServerEnterpriseAssembly = Assembly.Load("EPiServer.Enterprise"));
			}
		}

		#endregion

		#region IInitializableModule Members

		public void Initialize(InitializationEngine context)
		{
			//Add CMS events
			EPiServer.DataFactory.Instance.SavedPage += QuasaRo_OnSavedPage;
			// Saving and creating share one handler, so img sizes are rewritten on new pages as
			// well as edited ones.
			EPiServer.DataFactory.Instance.SavingPage += QuasaRo_OnSavingPage;
			EPiServer.DataFactory.Instance.DeletingPage += QuasaRo_OnDeletingPage;
			// Created pages go through the same reference update as saved pages.
			EPiServer.DataFactory.Instance.CreatedPage += QuasaRo_OnSavedPage;
			EPiServer.DataFactory.Instance.CreatingPage += QuasaRo_OnSavingPage;	

			// The rewrite init events hand over each module instance as it starts; the real
			// per-URL handlers are attached to that instance.
			UrlRewriteModule.HttpRewriteInit += UrlRewriteModule_RewriteInit;

			HtmlRewriteToExternal.HtmlRewriteInit += HtmlRewriteToExternal_HtmlRewriteInit;
			
			// Stored before subscribing, because the same delegate is also attached to the
			// mirroring exporter below.
			_dataExporterExportPropertyHandler = DataExporter_ExportPropertyEvent;
			DataExporter.ExportPropertyEvent += _dataExporterExportPropertyHandler;

			if (DataFactory.Instance.ExportQuasaRoProperties)
			{
				_dataImporterImportPropertyHandler = DataImporter_ImportPropertyEvent;
				DataImporter.ImportPropertyEvent += _dataImporterImportPropertyHandler;
		
				// The mirroring exporter and importer are reached by reflection on
				// EPiServer.Enterprise, and only when ExportQuasaRoProperties is set. A failure
				// while resolving the export event is rethrown wrapped, and startup stops.
				ExportPropertyEvent.AddEventHandler(MirroringDataExporterObj, _dataExporterExportPropertyHandler);
				ImportPropertyEvent.AddEventHandler(MirroringDataImporterObj, _dataImporterImportPropertyHandler);
			}
			
			// The TinyMCE button install is deferred until every module has initialized.
			context.InitComplete += (sender, args) =>
				QuasaRo.EPiServer6.TinyMceEditorSettingsInstaller.InstallIVButtonsIfMissing();
				
			// When remote events are disabled, RemoteEvent stays null, and NotifyListeners skips
			// raising and only calls remote sites.
			if (RemoteEventsManager.Enabled)
			{
				RemoteEvent = Event.Get(RemoteEventId);
				RemoteEvent.Raised += RemoteEventRaised;
			}
				
			// Optional cache warm-up. It runs synchronously, so startup waits for it, and its
			// duration is logged at debug level.
			if (DataFactory.Instance.PrePopulateConvertedDataObjectsCache)
			{
				Log.Debug("PrePopulateConvertedDataObjectCache begin");
				var watch = new Stopwatch();
				watch.Start();
				DataFactory.Instance.PopulateConvertedDataObjectsCache();
				watch.Stop();
				Log.Debug("PrePopulateConvertedDataObjectCache took " + watch.ElapsedMilliseconds + " ms.");
			}
		}

		public void Uninitialize(InitializationEngine context)
		{
			// SizeRestrictionInstance is disposed only when a positive MaxImageDataSizeRestriction
			// is configured.
			if (DataFactory.Instance.MaxImageDataSizeRestriction > 0)
			{
				//Remove restriction
				DataFactory.Instance.SizeRestrictionInstance.Dispose();
			}

			UrlRewriteModule.HttpRewriteInit -= UrlRewriteModule_RewriteInit;

			HtmlRewriteToExternal.HtmlRewriteInit -= HtmlRewriteToExternal_HtmlRewriteInit;

			EPiServer.DataFactory.Instance.SavedPage -= QuasaRo_OnSavedPage;
			EPiServer.DataFactory.Instance.SavingPage -= QuasaRo_OnSavingPage;
			EPiServer.DataFactory.Instance.DeletingPage -= QuasaRo_OnDeletingPage;
			EPiServer.DataFactory.Instance.CreatedPage -= QuasaRo_OnSavedPage;
			EPiServer.DataFactory.Instance.CreatingPage -= QuasaRo_OnSavingPage;

			// A method-group delegate for the same instance method compares equal to the stored
			// one, so this removal matches the subscription made in Initialize.
			DataExporter.ExportPropertyEvent -= DataExporter_ExportPropertyEvent;

			if (DataFactory.Instance.ExportQuasaRoProperties)
			{
				DataImporter.ImportPropertyEvent -= DataImporter_ImportPropertyEvent;
		
				// The cached exporter and importer are read back here, so the handlers are removed
				// from the objects they were added to.
				ExportPropertyEvent.RemoveEventHandler(MirroringDataExporterObj, _dataExporterExportPropertyHandler);
				ImportPropertyEvent.RemoveEventHandler(MirroringDataImporterObj, _dataImporterImportPropertyHandler);
			}
		}

		public void Preload(string[] parameters)
		{
		}

		#endregion

		

		/// <summary>
		/// Builds a fresh reference list from every property of the page and hands it over with the
		/// page-version key. The first matching branch wins, so a property implementing
		/// IQuasaRoTraceableContent is handled there even if it is also an ImageType. An error in
		/// one property is logged, and the remaining properties are still scanned.
		/// </summary>
		private void UpdateUsedImages(PageData page)
		{
			int pageId = page.PageLink.ID;
			int workPageId = page.PageLink.WorkID;

			UsedImageList newUsedImages = new UsedImageList();

			foreach (PropertyData data in page.Property)
			{
				try
				{
					if (data.IsPropertyData)
					{
						//Check for image references

						//Check for standard IV properties
						if (data is IQuasaRoTraceableContent)
						{
							IQuasaRoTraceableContent ivData = data as IQuasaRoTraceableContent;
							List<string> usedFileList = ivData.UsedFileURLList;
							if (usedFileList != null && usedFileList.Count > 0)
							{
								foreach (string fileUrl in usedFileList)
								{
									// Only URLs that parse to a positive image id are recorded; -1
									// is passed as the record id.
									UrlBuilder builder = UrlBuilder.ParseUrl(fileUrl);

									if (builder != null && builder.Id > 0)
									{
										newUsedImages.Add(new UsedImage(-1, GetPageIdentity(pageId, workPageId), builder.Id, fileUrl));
									}
								}
							}
						}
						else if (data is ImageType)
						{
							AddUsedImagesFromPropertyValue(data, newUsedImages, pageId, workPageId);
						}
						else if (data is PropertyQuasaRoFileList)
						{
							//See PropertyQuasaRoFileList.UrlData method
							object val = data.Value;
							string refValues = "";
							if (val != null)
							{
								refValues = val.ToString();
							}
                        
							StringTokenizerFactory stf = new StringTokenizerFactory();
							// The value is tokenized on commas and each token is parsed as an id.
							// For example, "12,abc,0,7" records 12 and 7, because non-numeric
							// tokens and zero are skipped.
							string[] imageIds = ((TokenizerGroupToken)stf.Tokenize(refValues, new[] {"," })).Split();
							foreach (string imageId in imageIds)
							{
								int theImageImageId;
								if (int.TryParse(imageId, out theImageImageId) && theImageImageId != 0)
								{
									newUsedImages.Add(new UsedImage(-1, GetPageIdentity(pageId, workPageId), theImageImageId, ""));
								}
							}
						}
						else if (data is PropertyLongString)
						{
							AddUsedImagesFromPropertyValue(data, newUsedImages, pageId, workPageId);
						}
						else if (data is PropertyImageUrl)
						{
							AddUsedImagesFromPropertyValue(data, newUsedImages, pageId, workPageId);
						}
						else if (data is PropertyQuasaRoFile)
						{
							//Handle Single image
							//See PropertyQuasaRoFileList.UrlData method
							object val = data.Value;
							string refValues = "";
							if (val != null)
							{
								refValues = val.ToString();
							}
                        
							int theImageImageId;
							// A single id: any nonzero integer, negatives included, is recorded.
							// Null, empty, non-numeric or zero values add nothing.
							if (int.TryParse(refValues, out theImageImageId) && theImageImageId != 0)
							{
								newUsedImages.Add(new UsedImage(-1, GetPageIdentity(pageId, workPageId), theImageImageId, ""));
							}
						}
						else if (data is PropertyString)
						{
							AddUsedImagesFromPropertyValue(data, newUsedImages, pageId, workPageId);
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error("Error parsing property " + data.Name + " on page " + pageId + ":" + workPageId, ex);
				}
			}

			// Replaces the stored list for this site prefix and page version. For page 5, work
			// version 3, the key is "PageId=5&WorkPageId=3".
			ImagesService.UpdateUsedImagesInfo(DataFactory.Instance.ISecurity.SitePrefix(), GetPageIdentity(pageId, workPageId), newUsedImages);
		}


	
		/// <summary>
		/// Clears through DataFactory.Instance.UsedImagesProvider rather than the ImagesService
		/// instance used when updating.
		/// </summary>
		private static void DeleteUsedImages(int pageId)
		{
			// pageId 12 gives the key "PageId=12&". No work page id is included, so the call is
			// meant to cover every version of the page.
			DataFactory.Instance.UsedImagesProvider.ClearUsedImagesInfo(DataFactory.Instance.ISecurity.SitePrefix(),
				"PageId=" + pageId + "&");
		}

		/// <summary>
		/// A null value or empty text adds nothing; any other value is turned into a string and
		/// scanned for image URLs.
		/// </summary>
		private void AddUsedImagesFromPropertyValue(PropertyData data, UsedImageList usedImages, int pageId, int workPageId)
		{
			object val = data.Value;
			if (val == null)
			{
				return;
			}

			string dataText = val.ToString();

			if (string.IsNullOrEmpty(dataText))
			{
				return;
			}

			AddUsedImages(usedImages, dataText, pageId, workPageId);
		}

		/// <summary>
		/// Each image URL found in the text becomes a record. If adding one fails, a warning is
		/// logged and the remaining URLs are still added.
		/// </summary>
		public void AddUsedImages(UsedImageList images, string parseData, int pageId, int workPageId)
		{
			UrlBuilder[] builders = UrlBuilder.ParseDataForImageReferences(parseData);

			foreach (UrlBuilder builder in builders)
			{
				try
				{
					images.Add(new UsedImage(-1, GetPageIdentity(pageId, workPageId), builder.Id, builder.ToString()));
				}
				catch (Exception ex)
				{
					//The image might not exist in the database, as the id is out of range, this happens when manual manipulation of the data.
					Log.Warn("Couldn't add image " + builder + Environment.NewLine +
					              "Perhaps is an quasaro image from another site...", ex);
				}
			}
		}

		/// <summary>
		/// Clears the descendants depth-first before the parent itself. The recursion goes as deep
		/// as the page tree.
		/// </summary>
		private static void DeleteUsedImagesRecursive(PageData parent)
		{
			PageDataCollection children = EPiServer.DataFactory.Instance.GetChildren(parent.PageLink);

			foreach (PageData data in children)
			{
				DeleteUsedImagesRecursive(data);
			}

			DeleteUsedImages(parent.PageLink.ID);
		}

		/// <summary>
		/// For example, page 5 with work id 3 gives "PageId=5&amp;WorkPageId=3".
		/// </summary>
		private static string GetPageIdentity(int pageId, int workPageId)
		{
			return "PageId=" + pageId + "&WorkPageId=" + workPageId;
		}

		/// <summary>
		/// Sends a cache change to other servers and to remote sites. For type 2, id 15 and data
		/// "x", the payload is "2,15,x", raised with this database's guid as the raiser id.
		/// </summary>
		public static void NotifyListeners(CachUpdateTypes type, int id, string data)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("NotifyListeners called with arguments type: {0}, id: {1}, data: {2}", type, id, data);
			}
			
			if (RemoteEvent != null)
			{
				var eventData = string.Format("{0},{1},{2}", (int)type, id, data);
				
				RemoteEvent.Raise(DataFactory.Instance.DatabaseGuid, eventData);
				Log.DebugFormat("Remote event raised with raiser id {0}", DataFactory.Instance.DatabaseGuid);
			}

			// Sites without a name are skipped. BeginRemove is started with no callback or state,
			// so its result is not awaited here.
			foreach (RemoteSitesConfigurationElement site in DataFactory.Instance.RemoteSites)
			{
				if (site.Name != null)
				{
					CacheClient client = new CacheClient(site.Url, site.Name, site.UserName, site.Password);

					if (Log.IsDebugEnabled)
					{
						Log.DebugFormat("Calling remote site {0}, url: {1}, username: {2}", client.RemoteSiteName, client.Url, site.UserName);
					}
					
					client.BeginRemove(DataFactory.Instance.DatabaseGuid, (int) type, id, data, null, null);
				}
			}
		}

		private static void RemoteEventRaised(object sender, EventNotificationEventArgs e)
		{
			// Empty entries are dropped, and data is taken only when there are exactly three
			// parts. For example, "2,15," gives no data, and "2,15,a,b" splits into four parts, so
			// the data is also empty.
			string[] parts = e.Param.ToString().Split(new[]{","}, StringSplitOptions.RemoveEmptyEntries);
			CachUpdateTypes type = (CachUpdateTypes)int.Parse(parts[0]);
			int id = int.Parse(parts[1]);
			string idata = "";
			if (parts.Length == 3) idata = parts[2];

			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("Remote event with id {0} received from sender with raiser id {1}. Type: {2}, Id: {3}, data: {4}",
					e.EventId, e.RaiserId, type, id, idata);
			}

			// Only the local cache is updated; the change is not raised again.
			DataFactory.Instance.UpdateCache(type, id, idata);
			
			if (Log.IsDebugEnabled)
			{
				Log.Debug("Cache cleared.");
			}
		}

		/// <summary>
		/// Loads the page being deleted and clears the stored references for it and for all of its
		/// descendants.
		/// </summary>
		public void QuasaRo_OnDeletingPage(object sender, EPiServer.PageEventArgs e)
		{
			PageData page = EPiServer.DataFactory.Instance.GetPage(e.PageLink);

			DeleteUsedImagesRecursive(page);
		}

		public void QuasaRo_OnSavedPage(object sender, EPiServer.PageEventArgs e)
		{
			// Created and saved pages both arrive here. When the event carries no page, the page
			// is loaded by its link.
			PageData page = e.Page ?? EPiServer.DataFactory.Instance.GetPage(e.PageLink);

			if (page != null)
				UpdateUsedImages(page);
		}

		/// <summary>
		/// For each img in long-string HTML whose src parses as an image URL, writes the chosen
		/// width and height into the URL. Any error is caught and logged, so the page save itself
		/// goes ahead.
		/// </summary>
		public void QuasaRo_OnSavingPage(object sender, EPiServer.PageEventArgs e)
		{
			try
			{
				PageData page = null;
				if (e.Page != null)
				{
					page = e.Page;
				}
				else if (PageReference.IsValue(e.PageLink))
				{
					page = EPiServer.DataFactory.Instance.GetPage(e.PageLink);
				}

				//This will happen if editing new language version and not all properties has references for new page language
				if (page == null) return;

				int maxHeight = DataFactory.Instance.MaxImageHeight;
				int maxWidth = DataFactory.Instance.MaxImageWidth;

				// Allowing override sets both limits to 0, and the clamping below applies only to
				// limits above 0.
				if (DataFactory.Instance.AllowOverrideMaxImageSize)
				{
					maxHeight = 0;
					maxWidth = 0;
				}

				foreach (PropertyData itemProperty in page.Property)
				{
					if (itemProperty.IsPropertyData)
					{
						//Workaround. ImageProperties fix
						if (!(itemProperty is ImageType) && !(itemProperty is PropertyImageList))
						{
							if (itemProperty is PropertyLongString)
							{
								PropertyLongString itemDataAsLongString = (PropertyLongString) itemProperty;

								object val = itemDataAsLongString.Value;
								string dataText = "";
								if (val != null)
								{
									dataText = val.ToString();
								}

								HtmlParser parser = new HtmlDomainTreeParser();
								HtmlDocument doc = parser.Parse(dataText);

								HtmlNodeCollection imgElements = doc.Nodes.FindByName("img", true);
								if (imgElements != null && imgElements.Count > 0)
								{
									int changedValue = 0;

									for (int i = 0; i < imgElements.Count; i++)
									{
										bool changed = false;
										HtmlNode node = imgElements[i];
										HtmlElement imgElement = node as HtmlElement;

										if (imgElement != null)
										{
											HtmlAttribute srcAttr = imgElement.Attributes["src"];
											if (srcAttr != null)
											{
												UrlBuilder builder = UrlBuilder.ParseUrl(srcAttr.Value);

												if (builder != null)
												{
													HtmlAttribute styleAttr = imgElement.Attributes["style"];
	
													int width = -1;
													int height = -1;
													string ivWidth = null;
													string ivHeight = null;
													
													if (styleAttr != null)
													{
														string style = styleAttr.Value;
														if (style != null)
														{
															style = style.ToLower();
															// Style is parsed only when the lowercased text
															// mentions width or height.
															if (style.IndexOf("width") > -1 || style.IndexOf("height") > -1)
															{
																MeridiumHTMLStyleList styles = MeridiumHTMLStyleList.Parse(style);
																ivWidth = styles.GetValueByName("width");
																ivHeight = styles.GetValueByName("height");	
															}
														}
													}


													// Style dimensions count only with a px unit, and
													// they are clamped to the limits. For example,
													// "width: 800px" with MaxImageWidth 600 gives a
													// width of 600. If style names width or height, the
													// HTML attributes are not read, even when the values
													// lack px.
													if (ivWidth != null || ivHeight != null)
													{
														//Style information in IV format takes precedence

														if (ivWidth != null && ivWidth.ToLower().IndexOf("px") > -1)
														{
															ivWidth = ivWidth.ToLower().Replace("px", "");
															width = Meridium.StringUtil.ToInt32(ivWidth, -1);

															if (width > -1)
															{
																changed = true;
																
																//You cant override the width
																if (maxWidth > 0 && width > maxWidth)
																{
																	width = maxWidth;
																}

																builder.Width = width;
															}
														}


														if (ivHeight != null && ivHeight.ToLower().IndexOf("px") > -1)
														{
															ivHeight = ivHeight.ToLower().Replace("px", "");
															height = Meridium.StringUtil.ToInt32(ivHeight, -1);

															if (height > -1)
															{
																changed = true;
																//You cant override the height
																if (maxHeight > 0 && height > maxHeight)
																{
																	height = maxHeight;
																}
																builder.Height = height;
															}
														}
													}
													else
													{
														//Try HTML info

														HtmlAttribute widthAttr = imgElement.Attributes["width"];
														if (widthAttr != null)
														{
															// Values from the HTML attributes are used only when
															// positive, and they are not clamped to the maximum
															// size.
															width = Meridium.StringUtil.ToInt(widthAttr.Value);
														}

														HtmlAttribute heightAttr = imgElement.Attributes["height"];
														if (heightAttr != null)
														{
															height = Meridium.StringUtil.ToInt(heightAttr.Value);
														}

														if (width > 0)
														{
															builder.Width = width;
															changed = true;
														}

														if (height > 0)
														{
															builder.Height = height;
															changed = true;
														}
													}

													// A changed image loses aspect-ratio preservation,
													// its conversion format id is reset to 0, and its
													// src is replaced with the rebuilt URL.
													if (changed)
													{
														changedValue++;

														builder.PreserveAspectRatio = false;
														builder.ConversionFormatId = 0;

														srcAttr.Value = builder.ToString();
													}
												}
											}
										}
									}

									// The property is written back only when at least one image
									// changed, so untouched HTML keeps its original text.
									if(changedValue > 0)
									{
										itemDataAsLongString.Value = doc.HTML;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("QuasaRo error on saving page ", ex);
			}
		}

		/// <summary>
		/// The same handler is attached for rewrites in both directions on each rewrite module
		/// instance.
		/// </summary>
		private static void UrlRewriteModule_RewriteInit(object sender, UrlRewriteEventArgs e)
		{
			UrlRewriteModule rewriteModule = (UrlRewriteModule)sender;
			rewriteModule.HttpRewritingToExternal += UrlRewriteModuleHandler;
			rewriteModule.HttpRewritingToInternal += UrlRewriteModuleHandler;
		}

		/// <summary>
		/// If the sender is not an HtmlRewriteToExternal, a debug message is logged and nothing is
		/// attached.
		/// </summary>
		private static void HtmlRewriteToExternal_HtmlRewriteInit(object sender, HtmlRewriteEventArgs e)
		{
			var htmlRewriteToExternal = sender as HtmlRewriteToExternal;

			if (htmlRewriteToExternal == null)
			{
				if (Log.IsDebugEnabled)
				{
					Log.Debug("htmlRewriteToExternal == null");
				}
				return;
			}

			htmlRewriteToExternal.HtmlRewritingUrl += UrlRewriteModuleHandler;
		}

		/// <summary>
		/// Lowercases the path and cancels rewriting when it contains "/imagestorenet/" or
		/// "/quasaro/images/", so those URLs pass through unchanged.
		/// </summary>
		private static void UrlRewriteModuleHandler(object sender, UrlRewriteEventArgs e)
		{
			if (e.Url != null)
			{
				string path = e.Url.Path;
				if (path != null)
				{
					path = path.ToLower();

					//Ignore imagestorenet restsone
					if (path.Contains("/imagestorenet/"))
					{
						e.Cancel = true;
						return;
					}

					if (path.Contains("/quasaro/images/"))
					{
						e.Cancel = true;
					}
      
				}
			}
		}

		/// <summary>
		/// Both the standard importer event and the mirroring importer event reach MirroringHandler
		/// through this method.
		/// </summary>
		private void DataImporter_ImportPropertyEvent(object sender, TransformPropertyEventArgs e)
		{
			MirroringHandler.DataImporter_ImportPropertyEvent(sender, e);
		}


		/// <summary>
		/// Both the standard exporter event and the mirroring exporter event reach MirroringHandler
		/// through this method.
		/// </summary>
		private void DataExporter_ExportPropertyEvent(object sender, TransformPropertyEventArgs e)
		{
			MirroringHandler.DataExporter_ExportPropertyEvent(sender, e);
		}
	}
}
