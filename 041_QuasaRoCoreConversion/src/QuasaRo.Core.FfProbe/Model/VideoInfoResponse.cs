namespace QuasaRo.Core.FfProbe.Model
{
    public class VideoInfoResponse
    {
        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }

        public VideoInfo Result { get; set; }
    }
}
