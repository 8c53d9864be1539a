// Stand-in for the rzdcxLib DICOM toolkit's network requester (PS3.7, PS3.8).
using System;

namespace rzdcxLib
{
    public delegate void IDCXREQEvents_OnQueryResponseRecievedEventHandler(DCXOBJ queryResponse);

    public class DCXREQ
    {
        /// <summary>TLS settings; null for a plain connection.</summary>
        public DCXSEC SecurityContext { get; set; }

        /// <summary>Raised once per pending C-FIND response's data set.</summary>
        public event IDCXREQEvents_OnQueryResponseRecievedEventHandler OnQueryResponseRecieved;

        public void Echo(string localAE, string targetAE, string host, ushort port)
        {
            throw new NotImplementedException("issue 4: network");
        }

        public void Query(string localAE, string targetAE, string host, ushort port, string sopClassUID, DCXOBJ query)
        {
            throw new NotImplementedException("issue 4: network " + OnQueryResponseRecieved);
        }

        public string MPPS_Create(string localAE, string targetAE, string host, ushort port, DCXOBJ mpps)
        {
            throw new NotImplementedException("issue 4: network");
        }

        public void MPPS_Set(string localAE, string targetAE, string host, ushort port, DCXOBJ mpps, string sopInstanceUID)
        {
            throw new NotImplementedException("issue 4: network");
        }

        public void CommitFilesAndWaitForResult(string localAE, string targetAE, string host, ushort port, string fileNames, int timeout,
            out bool completed, out bool succeeded, out string failedSOPClasses, out string failedSOPInstances)
        {
            throw new NotImplementedException("issue 4: network");
        }
    }

    public class DCXREQClass : DCXREQ { }
}
