/*
 * Holds a list of worklist entries; the constructor creates the list empty, and it is never
 * replaced.
 */
using System.Collections.Generic;

namespace DICOMCommon
{
    // The buffer for the query results. 

	public class MWQueryResultsList
	{
		private List<MWQueryEntry> _QueryEntries =  null;
		public List<MWQueryEntry> QueryEntries
        {
            get { return _QueryEntries; }
        }
		
		public MWQueryResultsList()
		{
			_QueryEntries = new List<MWQueryEntry>();
		}
	}
}
