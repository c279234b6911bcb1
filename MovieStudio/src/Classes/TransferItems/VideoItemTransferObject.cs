/*
 * Carries a video clip as a transfer object: its source URI, the full source duration, and the
 * start time and length of the used range, all read-only after construction. The constructor also
 * sets the inherited filter value to 1.
 */
#region using

using System;

#endregion

namespace MovieStudio.Classes.TransferItems
{
	public class VideoItemTransferObject : TransferObject
	{
		Peru.Uri m_VideoUri;
		double m_fVideoSourceDuration;
		double m_fVideoStartTime;
		double m_fDuration;

		public VideoItemTransferObject(object transferSource, Peru.Uri uri, double fVideoSourceDuration, double fVideoStartTime, double fDuration)
			: base(transferSource)
		{
			m_nFilterValue = 1;
			m_VideoUri = uri;
			m_fVideoSourceDuration = fVideoSourceDuration;
			m_fVideoStartTime = fVideoStartTime;
			m_fDuration = fDuration;
		}


		public Peru.Uri videoUri { get { return m_VideoUri; } }
		public double videoStartTime { get { return m_fVideoStartTime; } }
		public double duration { get { return m_fDuration; } }
		public double videoSourceDuration { get { return m_fVideoSourceDuration; } }
	}
}
