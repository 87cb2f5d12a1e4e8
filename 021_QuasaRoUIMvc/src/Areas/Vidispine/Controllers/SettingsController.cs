/*
 * Admin pages for a media server's REST API: they show storage and version details, list and
 * delete items, shapes, jobs and orphan files, and install two transcode presets. Every action
 * builds a resource path string, passes it to the inherited Api object's Get, Put or Delete, and
 * then either hands the parsed document to a view model or redirects to a listing page. The preset
 * setup depends on call order: each preset is written first and then read back, so that a scaling
 * script built from its own height and bitrates can be attached to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Models.Vidispine;
using QuasaRo.Vidispine.Common;
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Vidispine.Controllers
{
    /// <summary>
    /// Every action uses the Api member inherited from VidispineController, so each request goes
    /// through that shared client and its Config.
    /// </summary>
    public class SettingsController : VidispineController
    {

        /// <summary>
        /// Fetches the storage named by Api.Config.StorageId and the server version, and puts both
        /// into one model for the landing page.
        /// </summary>
        public ActionResult Index()
        {
            var model = new IndexModel
            {
                StorageDocument = Api.Get<StorageDocument>("storage/" + Api.Config.StorageId),
                VersionDocument = Api.Get<VersionDocument>("version")
            };

            return View(model);
        }
        /// <summary>
        /// Lists all shape-tag names by requesting the URI list and wrapping each entry in a
        /// TagInfo.
        /// </summary>
        public ActionResult ShapeTags()
        {

            var tagList = Api.Get<URIListDocument>("shape-tag");

            var model = new ShapeTagsModel
            { Tags = new List<TagInfo>()};

            // Each URI string in the list becomes the Name of a TagInfo.
            foreach (var tag in tagList.Uri)
            
                model.Tags.Add(new TagInfo { Name = tag });

            return View(model);
        }

        /// <summary>
        /// Shows one shape tag by loading its transcode preset document, with id used as the tag
        /// name in the path.
        /// </summary>
        public ActionResult ShapeTag(string id) {

            var model = new ShapeTagModel
            {
                ShapePreset = Api.Get<TranscodePresetDocument>("shape-tag/" + id)
            };

            return View(model);
        }

        /// <summary>
        /// Loads one shape of one item, and keeps itemId in the model so the view can link back to
        /// the item.
        /// </summary>
        public ActionResult Shape(string itemId, string shapeId)
        {
            var model = new ShapeModel
            {
                ItemId = itemId,
                Shape = Api.Get<ShapeDocument>("item/" + itemId + "/shape/" + shapeId)
            };
            return View(model);
        }


        /// <summary>
        /// Accepts only POST requests that carry a valid anti-forgery token, because it deletes
        /// data.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteShape(string itemId, string shapeId)
        {
            Api.Delete<URIListDocument>("item/" + itemId + "/shape/" + shapeId);
            // Redirects to the Item action for the same id, so the user lands back on the item
            // whose shape was removed.
            return RedirectToAction("Item", new { id = itemId });
        }

        /// <summary>
        /// XML body for the quasaro_webm preset: WebM output with Vorbis audio at 128000 and VP8
        /// video at 2000000, scaled to height 720.
        /// </summary>
        private const string WebmTranscodePresetXml =
            "<TranscodePresetDocument xmlns=\"http://xml.vidispine.com/schema/vidispine\">\r\n" +
            "    <name>quasaro_webm</name>\r\n" +
            "    <format>webm</format>\r\n" +
            "    <audio>\r\n" +
            "        <codec>libvorbis</codec>\r\n" +
            "        <bitrate>128000</bitrate>\r\n" +
            "        <channel>0</channel>\r\n" +
            "        <channel>1</channel>\r\n" +
            "        <stream>2</stream>\r\n" +
            "    </audio>\r\n" +
            "    <video>\r\n" +
            "        <scaling>\r\n" +
            "            <height>720</height>\r\n" +
            "        </scaling>\r\n" +
            "        <codec>libvpx</codec>\r\n" +
            "        <bitrate>2000000</bitrate>\r\n" +
            "        <framerate>\r\n" +
            "            <numerator>1</numerator>\r\n" +
            "            <denominator>25</denominator>\r\n" +
            "        </framerate>\r\n" +
            "    </video>\r\n" +
            "\r\n" +
            "</TranscodePresetDocument>";

        private const string Mp4TranscodePresetXml =
            "<TranscodePresetDocument xmlns=\"http://xml.vidispine.com/schema/vidispine\">\r\n" +
            "    <name>quasaro_mp4</name>\r\n" +
            "    <format>mp4</format>\r\n" +
            "    <audio>\r\n" +
            "        <codec>aac</codec>\r\n" +
            "        <bitrate>128000</bitrate>\r\n" +
            "        <channel>0</channel>\r\n" +
            "        <channel>1</channel>\r\n" +
            "        <stream>2</stream>\r\n" +
            "    </audio>\r\n" +
            "    <video>\r\n" +
            "        <scaling>\r\n" +
            "            <height>720</height>\r\n" +
            "        </scaling>\r\n" +
            "        <codec>h264</codec>\r\n" +
            "        <bitrate>2000000</bitrate>\r\n" +
            "        <framerate>\r\n" +
            "            <numerator>1</numerator>\r\n" +
            "            <denominator>25</denominator>\r\n" +
            "        </framerate>\r\n" +
            "        <preset>high</preset>\r\n" +
            "    </video>\r\n" +
            "\r\n" +
            "</TranscodePresetDocument>";

        /// <summary>
        /// Builds the JavaScript that is attached to a shape tag. The script works out scale
        /// dimensions that keep the source aspect ratio and never exceed the source size, adjusts
        /// them for rotation, and lowers the preset bitrates to the source bitrates when the source
        /// is lower.
        /// </summary>
        private string GetScript(int height, int videoBitrate, int audioBitrate)
        {
            // Doubled braces are string.Format escapes for literal braces. The placeholders are
            // {0} for the target height, {1} for the audio bitrate cap and {2} for the video
            // bitrate cap. For a 1920x1080 source and a height of 720 the width is
            // 720*1920/1080=1280. For a 640x360 source the width of 1280 is larger than 640, so it
            // becomes 640x360. A rotation of 90 then swaps the values to give a portrait size.
            return string.Format(
               @"
var video = shape.getVideoComponent().get(0);
if(!shape.getAudioComponent().length < 1){{
    var audio = shape.getAudioComponent().get(0);
}} else {{ logger.log(""No audio component was found.""); }}
var width = video.getResolution().getWidth();
var height = video.getResolution().getHeight();
var scaling = new com.vidispine.generated.ScalingType();
var scaleHeight = {0};
var scaleWidth = scaleHeight * width / height;

if(scaleWidth>width) {{
    logger.log(""Width (""+width+"") was less than the scaleWidth (""+scaleWidth+"")"");
    scaleWidth = width;
    scaleHeight = scaleWidth * height / width;
}}
if(scaleHeight>height) {{
    logger.log(""Height (""+height+"") was less than the scaleHeight (""+scaleHeight+"")"");
    scaleHeight = height;
    scaleWidth = scaleHeight * width / height;
}}



if (shape.getVideoComponent().size != 0) {{
    rotation = """";
    if (video.getMediaInfo()) {{
        var mediainfo = video.getMediaInfo();
        for (var j = 0; j < mediainfo.getProperty().size(); j++) {{
            var property = mediainfo.getProperty().get(j);
            if (property.getKey() == ""Rotation"")
                rotation = property.getValue();
        }}
    }}
    if (parseInt(rotation) == 90) {{
        rotation = ""right"";
        var t = scaleWidth;
        scaleWidth=scaleHeight;
        scaleHeight=t;
    }} else if (parseInt(rotation) == -90 || parseInt(rotation) == 270) {{
        rotation = ""left"";
        var t = scaleWidth;
        scaleWidth=scaleHeight;
        scaleHeight=t;
    }} else if (parseInt(rotation) == 180) {{
        rotation = ""upsidedown"";
    }}
    if (rotation) {{
        scaling.setRotate(rotation);
        logger.log(""Setting rotation to ""+rotation);
    }}
}}

logger.log(""Setting scale to ""+scaleWidth+""x""+scaleHeight);
scaling.setWidth(scaleWidth);
scaling.setHeight(scaleHeight);

preset.getVideo().setScaling(scaling);
if(!shape.getAudioComponent().length < 1){{
    var audioBitrate = audio.getBitrate().intValue();
    if(audioBitrate < {1}){{
        logger.log(""Audio bitrate was less than {1}, setting it to same as original; ""+audioBitrate);
        preset.getAudio().setBitrate(audioBitrate);
    }}
}}

var bitrate;

for (i = 0; i < shape.getVideoComponent().size(); i++){{
    if (shape.getVideoComponent().get(i).getBitrate()){{
        bitrate = shape.getVideoComponent().get(i).getBitrate().intValue();
        if(bitrate < {2}){{
            logger.log(""Video bitrate was less than {2}, setting it to same as original; ""+bitrate);
            preset.getVideo().setBitrate(bitrate);
        }}
    }}
}}

", height, audioBitrate, videoBitrate);
        }

        /// <summary>
        /// Reinstalls the scaling script on one shape tag and then returns to that tag's page.
        /// </summary>
        public ActionResult InstallShapeScript(string id)
        {
            InstallScriptOnShape(id);

            return RedirectToAction("ShapeTag", new {id});
        }

        /// <summary>
        /// Reads the stored preset and uses its height and bitrates as the caps in the script, so
        /// the script always matches the preset it is attached to.
        /// </summary>
        private void InstallScriptOnShape(string id)
        {
            var shape = Api.Get<TranscodePresetDocument>("shape-tag/" + id);
            // The arguments go in the order height, video, audio to match GetScript's parameters,
            // which GetScript then reorders for its format placeholders.
            var script = GetScript(shape.Video.Scaling.Height, shape.Video.Bitrate, shape.Audio.Bitrate);
            // Sends the script as the body of a PUT to the tag's script sub-resource. The body is
            // sent as application/javascript and no document is posted.
            Api.Put<DocumentBase>("shape-tag/" + id + "/script", null, script, "application/javascript", "application/javascript");
        }

        /// <summary>
        /// Sets up the built-in presets in order: it clears the raw-import step's extra data, then
        /// for each of WebM and MP4 it writes the preset and then installs its script.
        /// </summary>
        public ActionResult SetupVidispineShapePresets()
        {
            // Remove script from RAW_IMPORT
            var rawImport = Api.Get<TaskDefinitionDocument>("task-definition/jobtype/RAW_IMPORT/step/100");
            // Writes the task definition back only when its extra data is not already empty, which
            // avoids an unneeded PUT.
            if (!string.IsNullOrEmpty(rawImport.Extradata))
            {
                rawImport.Extradata = "";
                Api.Put<TaskDefinitionDocument>("task-definition/jobtype/RAW_IMPORT/step/100", null, rawImport);
            }

            // The preset must exist before InstallScriptOnShape runs, because that method reads it
            // back by name.
            Api.Put<TranscodePresetDocument>("shape-tag/quasaro_webm", null, WebmTranscodePresetXml, "application/json", "application/xml");
            InstallScriptOnShape("quasaro_webm");


            Api.Put<TranscodePresetDocument>("shape-tag/quasaro_mp4", null, Mp4TranscodePresetXml, "application/json", "application/xml");
            InstallScriptOnShape("quasaro_mp4");

            return RedirectToAction("shapetags");
        }

        /// <summary>
        /// Builds a paged job query from matrix parameters separated by semicolons. A null model
        /// binds to the defaults.
        /// </summary>
        public ActionResult Jobs(JobsModel model)
        {
            if (model == null)
            {
                model = new JobsModel();
            }

            // An empty or null State means no state filter is added to the query.
            var uri = "job;";
            if (!string.IsNullOrEmpty(model.State))
                uri += "state=" + model.State.ToUpperInvariant() + ";";

            uri += "number=" + model.PageSize + ";";
            // PageNo counts from zero and first counts from one. For example, PageNo 2 with
            // PageSize 20 gives first=41.
            uri += "first=" + ((model.PageNo * model.PageSize) + 1) + ";";
            uri += "sort=startTime%20desc;";

            // Adds step=true to the path sorted by newest start time and stores the returned job
            // list for the view.
            model.JobList = Api.Get<JobListDocument>(uri + "?step=true");
            return View(model);
        }


        /// <summary>
        /// Loads one job and orders its log tasks by Number before rendering.
        /// </summary>
        public ActionResult Job(string id)
        {
            var model = new JobModel {Job = Api.Get<JobDocument>("job/" + id)};

            // Sorts the task list in place in ascending order of task number.
            model.Job.Log.Tasks.Sort(((first, second) => first.Number.CompareTo(second.Number)));


            return View(model);
        }

        /// <summary>
        /// Issues a DELETE on the job resource and returns to the job list.
        /// </summary>
        public ActionResult AbortJob(string id)
        {
            Api.Delete<DocumentBase>("job/" + id);
            return RedirectToAction("Jobs");
        }

        /// <summary>
        /// Lists items with their metadata and posters, and passes Config so the view can reach
        /// server settings.
        /// </summary>
        public ActionResult Items()
        {
            var model = new ItemsModel { Config = Api.Config };
            model.Items = Api.Get<ItemListDocument>("item/?content=metadata,poster&noauth-url=true");
            return View(model);
        }

        /// <summary>
        /// Loads a single item with its shapes, thumbnails, poster, URIs and metadata, and records
        /// the id for links such as DeleteShape's redirect.
        /// </summary>
        public ActionResult Item(string id)
        {
            var model = new ItemModel();
            model.Item = Api.Get<ItemDocument>("item/" + id + "?content=shape,thumbnail,poster,uri,metadata&methodType=AUTO&noauth-url=true");
            model.ItemId = id;
            return View(model);
        }

        /// <summary>
        /// Deletes the item with this id and returns to the item list.
        /// </summary>
        public ActionResult DeleteItem(string id)
        {
            Api.Delete<ItemDocument>("item/" + id);
            return RedirectToAction("Items");
        }


        /// <summary>
        /// Shows only the first 50 orphan files, starting at offset 0, and stores those bounds in
        /// the model for paging.
        /// </summary>
        public ActionResult OrphanFiles()
        {
            var model = new OrphanFilesModel();
            var files = Api.GetOrphanFiles(0, 50);
            model.FileListDocument = files;
            model.Start = 0;
            model.PageSize = 50;

           

            return View(model);
        }

        /// <summary>
        /// Deletes orphan files in batches of 100, requesting one batch at a time until a batch
        /// comes back empty.
        /// </summary>
        public ActionResult RemoveOrphanFiles()
        {
            var start = 0;
            while (true)
            {
                var files = Api.GetOrphanFiles(start, 100);
                // The loop ends on a null result, a hit count below 1, or an empty file list.
                if(files == null || files.Hits < 1 || files.Files.Count < 1) break;

                foreach (var file in files.Files)
                {
                    Api.Delete<JobDocument>("storage/"+Api.Config.StorageId+"/file/"+file.Id);
                }
                // The offset moves forward by the batch size after each batch has been deleted.
                start += 100;

            }

            return RedirectToAction("OrphanFiles");
        }
    }
}
