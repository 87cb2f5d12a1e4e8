/*
 * Serves admin pages for a Vidispine server through one lazily created ApiHelper, using resource
 * paths relative to that API. Read actions build a model, fill the shared application fields with
 * PopulateApplicationModel, fetch one or more documents and render a view. Write actions call Put
 * or Delete and then redirect to a listing or detail page. Shape-preset setup clears extradata on
 * step 100 of the RAW_IMPORT task definition and uploads two transcode presets. It then reads each
 * preset back to generate and install a JavaScript shape script. Orphan-file removal pages through
 * orphan listings and deletes each file from the configured storage.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models.Vidispine;
using QuasaRo.Vidispine.Common;
using QuasaRo.Vidispine.Common.Configuration;
using QuasaRo.Vidispine.Common.Data;
using ApiHelper = QuasaRo.Vidispine.Common.ApiHelper;

namespace QuasaRo.UI.Mvc.Controllers
{
    [Filters.Authorize]
    public class VidispineController : ControllerBase
    {
        /// <summary>
        /// Backing field for Api; it stays null until the first request to the helper.
        /// </summary>
        private ApiHelper _api;

        private ApiHelper Api
        {
            get
            {
                // Creates the helper on first use and reuses it for every later call on this
                // controller instance.
                return _api ?? (_api = new ApiHelper());
            }
        }

        public ActionResult Index()
        {
            var model = new IndexModel();
            PopulateApplicationModel(model);
            // The storage id comes from the configuration section, so the dashboard shows
            // whichever storage is configured.
            model.StorageDocument = Api.Get<StorageDocument>(string.Format("storage/{0}", VidispineConfigurationSection.Instance.StorageId), null);
            model.VersionDocument = Api.Get<VersionDocument>("version", null);
            return View(model);
        }

        public ActionResult ShapeTags()
        {
            var uriListDocument = Api.Get<URIListDocument>("shape-tag", null);
            var model = new ShapeTagsModel {Tags = new List<TagInfo>()};
            // Each URI in the shape-tag list becomes a TagInfo with only Name set; the tag details
            // are fetched later by ShapeTag.
            foreach (var uri in uriListDocument.Uri)
            {
                model.Tags.Add(new TagInfo
                                   {
                                       Name = uri
                                   });
            }
            PopulateApplicationModel(model);
            return View(model);
        }

        public ActionResult ShapeTag(string id)
        {
            var model = new ShapeTagModel();
            PopulateApplicationModel(model);
            // The id is concatenated into the path exactly as received from the route.
            model.ShapePreset = Api.Get<TranscodePresetDocument>("shape-tag/" + id, null);
            return View(model);
        }

        public ActionResult Shape(string itemId, string shapeId)
        {
            var model = new ShapeModel();
            PopulateApplicationModel(model);
            model.ItemId = itemId;
            model.Shape = Api.Get<ShapeDocument>("item/" + itemId + "/shape/" + shapeId, null);
            return View(model);
        }

        /// <summary>
        /// Deleting a shape requires a POST with a matching anti-forgery token, and it redirects
        /// back to the owning item's page.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteShape(string itemId, string shapeId)
        {
            Api.Delete<URIListDocument>("item/" + itemId + "/shape/" + shapeId, null);
            return RedirectToAction("Item", new { id = itemId });
        }

        /// <summary>
        /// Returns JavaScript for a shape tag. The script scales video to the given width while
        /// keeping the aspect ratio and clamps it to the source size. It swaps width and height for
        /// 90, -90 or 270 rotation and lowers the preset bitrates to the source bitrates when the
        /// source is lower.
        /// </summary>
        private string GetScript(int width, int videoBitrate, int audioBitrate)
        {
            // Placeholders are {0}=width, {1}=audioBitrate, {2}=videoBitrate, and doubled braces
            // emit literal JavaScript braces. The script uses shape, preset and logger without
            // declaring them. For width 512 and a 1920x1080 source, scaleHeight is
            // 512*1080/1920=288. A 320x240 source clamps to 320x240 instead.
            return string.Format("\r\nvar video = shape.getVideoComponent().get(0);\r\nif(!shape.getAudioComponent().length < 1){{\r\n\tvar audio = shape.getAudioComponent().get(0);\r\n}} else {{ logger.log(\"No audio component was found.\"); }}\r\nvar width = video.getResolution().getWidth();\r\nvar height = video.getResolution().getHeight();\r\nvar scaling = new com.vidispine.generated.ScalingType();\r\nvar scaleWidth = {0};\r\nvar scaleHeight = scaleWidth * height / width;\r\n\r\nif(scaleWidth>width) {{\r\n    logger.log(\"Width (\"+width+\") was less than the scaleWidth (\"+scaleWidth+\")\");\r\n    scaleWidth = width;\r\n    scaleHeight = scaleWidth * height / width;\r\n}}\r\nif(scaleHeight>height) {{\r\n    logger.log(\"Height (\"+height+\") was less than the scaleHeight (\"+scaleHeight+\")\");\r\n    scaleHeight = height;\r\n    scaleWidth = scaleHeight * width / height;\r\n}}\r\n\r\n\r\n\r\nif (shape.getVideoComponent().size != 0) {{\r\n    rotation = \"\";\r\n    if (video.getMediaInfo()) {{\r\n        var mediainfo = video.getMediaInfo();\r\n        for (var j = 0; j < mediainfo.getProperty().size(); j++) {{\r\n            var property = mediainfo.getProperty().get(j);\r\n            if (property.getKey() == \"Rotation\")\r\n                rotation = property.getValue();\r\n        }}\r\n    }}\r\n    if (parseInt(rotation) == 90) {{\r\n        rotation = \"right\";\r\n        var t = scaleWidth;\r\n        scaleWidth=scaleHeight;\r\n        scaleHeight=t;\r\n    }} else if (parseInt(rotation) == -90 || parseInt(rotation) == 270) {{\r\n        rotation = \"left\";\r\n        var t = scaleWidth;\r\n        scaleWidth=scaleHeight;\r\n        scaleHeight=t;\r\n    }} else if (parseInt(rotation) == 180) {{\r\n        rotation = \"upsidedown\";\r\n    }}\r\n    if (rotation) {{\r\n        scaling.setRotate(rotation);\r\n        logger.log(\"Setting rotation to \"+rotation);\r\n    }}\r\n}}\r\n\r\nlogger.log(\"Setting scale to \"+scaleWidth+\"x\"+scaleHeight);\r\nscaling.setWidth(scaleWidth);\r\nscaling.setHeight(scaleHeight);\r\n\r\npreset.getVideo().setScaling(scaling);\r\nif(!shape.getAudioComponent().length < 1){{\r\n\tvar audioBitrate = audio.getBitrate().intValue();\r\n\tif(audioBitrate < {1}){{\r\n\t\tlogger.log(\"Audio bitrate was less than {1}, setting it to same as original; \"+audioBitrate);\r\n\t\tpreset.getAudio().setBitrate(audioBitrate);\r\n\t}}\r\n}}\r\n\r\nvar bitrate;\r\n\r\nfor (i = 0; i < shape.getVideoComponent().size(); i++){{\r\n\tif (shape.getVideoComponent().get(i).getBitrate()){{\r\n\t\tbitrate = shape.getVideoComponent().get(i).getBitrate().intValue();\r\n\t\tif(bitrate < {2}){{\r\n\t\t\tlogger.log(\"Video bitrate was less than {2}, setting it to same as original; \"+bitrate);\r\n\t\t\tpreset.getVideo().setBitrate(bitrate);\r\n\t\t}}\r\n\t}}\r\n}}\r\n\r\n", width, audioBitrate, videoBitrate);
        }

        /// <summary>
        /// Regenerates the script from the preset's current values and returns to that shape tag's
        /// page.
        /// </summary>
        public ActionResult InstallShapeScript(string id)
        {
            InstallScriptOnShape(id);
            return RedirectToAction("ShapeTag", new { id });
        }

        private void InstallScriptOnShape(string id)
        {
            var shapeDocument = Api.Get<TranscodePresetDocument>("shape-tag/" + id, null);
            // The script's target width and bitrate thresholds come from the preset itself. The
            // preset must already exist, and its Video, Scaling and Audio parts are dereferenced.
            var script = GetScript(shapeDocument.Video.Scaling.Width, shapeDocument.Video.Bitrate, shapeDocument.Audio.Bitrate);

            // The script text is sent as the request body to the tag's script resource, with both
            // media-type arguments set to application/javascript.
            Api.Put<DocumentBase>("shape-tag/" + id + "/script", null, script, "application/javascript", "application/javascript");
        }

        /// <summary>
        /// WebM preset: Vorbis audio at 128000 and VP8 video at 2000000, scaled to width 512. These
        /// values become the script's thresholds once installed.
        /// </summary>
        private const string WebmTranscodePresetXml = "<TranscodePresetDocument xmlns=\"http://xml.vidispine.com/schema/vidispine\">\r\n    <name>quasaro_webm</name>   \r\n    <format>webm</format>\r\n    <audio>\r\n        <codec>libvorbis</codec>\r\n        <bitrate>128000</bitrate>\r\n        <channel>0</channel>\r\n        <channel>1</channel>\r\n        <stream>2</stream>\r\n    </audio>\r\n    <video>\r\n        <scaling>\r\n            <width>512</width>\r\n        </scaling>\r\n        <codec>libvpx</codec>\r\n        <bitrate>2000000</bitrate>\r\n        <framerate>\r\n            <numerator>1</numerator>\r\n            <denominator>25</denominator>\r\n        </framerate>\r\n    </video>\r\n    \r\n</TranscodePresetDocument>";

        /// <summary>
        /// MP4 preset: AAC audio at 128000 and H.264 video at 2000000 with preset high, scaled to
        /// width 512.
        /// </summary>
        private const string Mp4TranscodePresetXml = "<TranscodePresetDocument xmlns=\"http://xml.vidispine.com/schema/vidispine\">\r\n    <name>quasaro_mp4</name>   \r\n    <format>mp4</format>\r\n    <audio>\r\n        <codec>aac</codec>\r\n        <bitrate>128000</bitrate>\r\n        <channel>0</channel>\r\n        <channel>1</channel>\r\n        <stream>2</stream>\r\n    </audio>\r\n    <video>\r\n        <scaling>\r\n            <width>512</width>\r\n        </scaling>\r\n        <codec>h264</codec>\r\n        <bitrate>2000000</bitrate>\r\n        <framerate>\r\n            <numerator>1</numerator>\r\n            <denominator>25</denominator>\r\n        </framerate>\r\n        <preset>high</preset>\r\n    </video>\r\n    \r\n</TranscodePresetDocument>";

        public ActionResult SetupVidispineShapePresets()
        {
            // Reads step 100 of the RAW_IMPORT job type so its extradata can be checked before the
            // presets are installed.
            var doc = Api.Get<TaskDefinitionDocument>("task-definition/jobtype/RAW_IMPORT/step/100", null);

            // Writes the task definition back only when extradata holds something, so an already
            // empty step is not rewritten.
            if (!string.IsNullOrEmpty(doc.Extradata))
            {
                doc.Extradata = "";
                Api.Put<TaskDefinitionDocument>("task-definition/jobtype/RAW_IMPORT/step/100", null, doc);
            }

            // Each preset is PUT as XML before its script is installed, because
            // InstallScriptOnShape reads that preset back to build the script.
            Api.Put<TranscodePresetDocument>("shape-tag/quasaro_webm", null, WebmTranscodePresetXml, "application/json", "application/xml");
            InstallScriptOnShape("quasaro_webm");

            Api.Put<TranscodePresetDocument>("shape-tag/quasaro_mp4", null, Mp4TranscodePresetXml, "application/json", "application/xml");
            InstallScriptOnShape("quasaro_mp4");
            // MVC matches action names case-insensitively, so this reaches the ShapeTags action.
            return RedirectToAction("shapetags");
        }

        public ActionResult Jobs(JobsModel model)
        {
            // Falls back to default paging and no state filter when no model is bound.
            if (model == null)
            {
                model = new JobsModel();
            }

            // Filters go in semicolon-separated matrix parameters. State "running", PageSize 20
            // and PageNo 2 give
            // "job;state=RUNNING;number=20;first=41;sort=startTime%20desc;?step=true".
            var url = "job;";

            if (!string.IsNullOrEmpty(model.State))
            {
                url += "state=" + model.State.ToUpperInvariant() + ";";    
            }

            url += "number=" + model.PageSize + ";";
            // PageNo counts from zero and first counts from one, so page 0 starts at entry 1.
            url += "first=" + (model.PageNo * model.PageSize + 1) + ";";

            url += "sort=startTime%20desc;";

            model.JobList = Api.Get<JobListDocument>(url + "?step=true", null);
            PopulateApplicationModel(model);
            return View(model);
        }

        public ActionResult Job(string id)
        {
            var model = new JobModel
            {
                Job = Api.Get<JobDocument>("job/" + id, null)
            };
            // Orders the job's tasks by Step in descending order, so the highest step is listed
            // first.
            model.Job.Log.Tasks.Sort((a,b) => b.Step.CompareTo(a.Step));
            PopulateApplicationModel(model);
            return View(model);
        }

        public ActionResult AbortJob(string id)
        {
            // Aborting a job is a DELETE on the job resource, followed by a return to the job
            // list.
            Api.Delete<DocumentBase>(string.Format("job/{0}", id), null);
            return RedirectToAction("Jobs");
        }

        public ActionResult Items()
        {
            var model = new ItemsModel();
            PopulateApplicationModel(model);
            // Requests metadata and poster content for every item, with noauth URLs so the view
            // can link media directly.
            model.Items =  Api.Get<ItemListDocument>("item/?content=metadata,poster&noauth-url=true", null);
            return View(model);
        }

        public ActionResult Item(string id)
        {
            var model = new ItemModel();
            PopulateApplicationModel(model);
            // Fetches shapes, thumbnails, posters, URIs and metadata in one call. ItemId is stored
            // separately for the view's links.
            model.Item = Api.Get<ItemDocument>("item/" + id + "?content=shape,thumbnail,poster,uri,metadata&methodType=AUTO&noauth-url=true", null);
            model.ItemId = id;
            return View(model);
        }

        public ActionResult DeleteItem(string id)
        {
            Api.Delete<ItemDocument>("item/" + id, null);
            return RedirectToAction("Items");
        }

        public ActionResult OrphanFiles()
        {
            // Shows only the first page of 50 orphan files. Start and PageSize are recorded so the
            // view knows which slice it has.
            var doc = Api.GetOrphanFiles(0, 50);
            var model = new OrphanFilesModel
                            {
                                FileListDocument = doc,
                                Start = 0,
                                PageSize = 50
                            };
            PopulateApplicationModel(model);
            return View(model);
        }

        public ActionResult RemoveOrphanFiles()
        {
            int start = 0;

            // Requests 100 orphan files at a time from offset start and deletes each one from the
            // configured storage. The loop stops when a page is null or reports fewer than one
            // hit.
            while (true)
            {
                var doc = Api.GetOrphanFiles(start, 100);
                if (doc == null || doc.Hits < 1)
                {
                    break;
                }
                foreach (var file in doc.Files)
                {
                    Api.Delete<JobDocument>(string.Format("storage/{0}/file/{1}", VidispineConfigurationSection.Instance.StorageId, file.Id), null);
                }

                // The offset grows by 100 after each page, whatever number of files that page
                // held.
                start += 100;
            }

            return RedirectToAction("OrphanFiles");
        }
    }

}
