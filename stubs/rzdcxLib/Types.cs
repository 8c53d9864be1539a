// Stand-in for the rzdcxLib DICOM toolkit: its enums and plain types, and DCXUID, which makes
// new UIDs under the 2.25 root (a UUID as one decimal number, PS3.5 B.2).
using System;
using System.Numerics;

namespace rzdcxLib
{
    /// <summary>Value representations; SQ is 18.</summary>
    public enum VR_CODE
    {
        VR_CODE_AE, VR_CODE_AS, VR_CODE_AT, VR_CODE_CS, VR_CODE_DA, VR_CODE_DS, VR_CODE_DT,
        VR_CODE_FL, VR_CODE_FD, VR_CODE_IS, VR_CODE_LO, VR_CODE_LT, VR_CODE_OB, VR_CODE_OF,
        VR_CODE_OW, VR_CODE_PN, VR_CODE_SH, VR_CODE_SL, VR_CODE_SQ, VR_CODE_SS, VR_CODE_ST,
        VR_CODE_TM, VR_CODE_UI, VR_CODE_UL, VR_CODE_UN, VR_CODE_US, VR_CODE_UT, VR_CODE_OD,
        VR_CODE_OL, VR_CODE_OV, VR_CODE_SV, VR_CODE_UC, VR_CODE_UR, VR_CODE_UV
    }

    /// <summary>0 generic, 1 study, 2 series, 3 instance.</summary>
    public enum UID_TYPE
    {
        UID_TYPE_STUDY = 1,
        UID_TYPE_SERIES = 2
    }

    /// <summary>Errors are always logged; INFO adds a line per association, DEBUG one per message.</summary>
    public enum LOG_LEVEL { LOG_LEVEL_ERROR, LOG_LEVEL_INFO, LOG_LEVEL_DEBUG }

    public enum DCXSEC_VERIFICATION_METHOD { DCXSEC_VM_None, DCXSEC_VM_Chain, DCXSEC_VM_Thumbprint }

    public enum DCXSEC_CERT_STORE { DCXSEC_CST_LocalMachine, DCXSEC_CST_CurrentUser }

    public enum VIDEO_FORMAT { VIDEO_FORMAT_MP2, VIDEO_FORMAT_MPEG4 }

    public enum APPLICATION_PROFILE { APPLICATION_PROFILE_STANDARD_84MM_CD_R }

    public struct ENCAPSULATED_VIDEO_PROPS
    {
        public short FrameDurationMiliSec;
        public short Height;
        public short width;
        public short NumberOfFrames;
        public short PixelAspectRatioX;
        public short PixelAspectRatioY;
        public VIDEO_FORMAT VideoFormat;
    }

    public interface IDCXUID
    {
        string CreateUID(UID_TYPE type);
    }

    public class DCXUID : IDCXUID
    {
        /// <summary>A new unique UID each call, whatever the type.</summary>
        public string CreateUID(UID_TYPE type)
        {
            byte[] bytes = Guid.NewGuid().ToByteArray();
            Array.Resize(ref bytes, 17); // a zero high byte keeps the number positive
            return "2.25." + new BigInteger(bytes).ToString();
        }
    }

    public class DCXUIDClass : DCXUID { }
}
