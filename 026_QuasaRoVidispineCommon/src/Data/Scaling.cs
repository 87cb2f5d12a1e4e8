/*
 * Carries the scaling settings of a transcode: target width and height, top, bottom, left and
 * right values, a pad colour and a rotation, each mapped to a lower-case JSON name.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuasaRo.Vidispine.Common.Data
{
    public class Scaling
    {
        [DataMember(Name = "width")]
        public int Width;

        [DataMember(Name = "height")]
        public int Height;

        [DataMember(Name = "top")]
        public int Top;

        [DataMember(Name = "bottom")]
        public int Bottom;

        [DataMember(Name = "left")]
        public int Left;

        [DataMember(Name = "right")]
        public int Right;

        [DataMember(Name = "padColor")]
        public string PadColor;

        [DataMember(Name = "rotate")]
        public int Rotate;
    }
}
