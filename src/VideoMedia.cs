/*
 * Video file media with the fixed default comment "Attached Video". ToDICOM inserts the video
 * using the stored encapsulated video properties, then the base class adds the UIDs and the
 * comment.
 */
using rzdcxLib;

namespace DICOMCommon
{
    public class VideoMedia : FileMedia
    {
        private ENCAPSULATED_VIDEO_PROPS _VIDEO_PROPS;

		public ENCAPSULATED_VIDEO_PROPS VIDEO_PROPS {
			get { return _VIDEO_PROPS; }
			set { _VIDEO_PROPS = value; }
		}

        public VideoMedia(string filePath, string ext, bool useUnicode)
            : base(filePath, ext, "Attached Video", useUnicode)
        {
            _Type = MediaTypes.Video;
        }

        public override void ToDICOM(DCXOBJ output)
        {
            DICOMFileWriter.InsertVideo(output, this._Path, _VIDEO_PROPS);
            base.ToDICOM(output);
        }

        /// <summary>
        /// Call this before ToDICOM; otherwise InsertVideo gets whatever _VIDEO_PROPS held before.
        /// MPEG2 maps to the MP2 format, and any other VideoFormat maps to MPEG4.
        /// </summary>
        public void SetVideoProperties(short pFrameDurationMiliSec, short pHeight, short pWidth,
            short pNumberOfFrames, short pPixelAspectRatioX, short pPixelAspectRatioY, VideoFormat pVideoFormat)
        {
            _VIDEO_PROPS.FrameDurationMiliSec = pFrameDurationMiliSec;
            _VIDEO_PROPS.Height = pHeight;
            _VIDEO_PROPS.NumberOfFrames = pNumberOfFrames;
            _VIDEO_PROPS.PixelAspectRatioX = pPixelAspectRatioX;
            _VIDEO_PROPS.PixelAspectRatioY = pPixelAspectRatioY;
            _VIDEO_PROPS.VideoFormat = pVideoFormat == VideoFormat.MPEG2 ? VIDEO_FORMAT.VIDEO_FORMAT_MP2 : VIDEO_FORMAT.VIDEO_FORMAT_MPEG4;
            _VIDEO_PROPS.width = pWidth;
        }
    }
}
