/*
 * Holds the state the commercial-cutting pages share: the source video Uri, its duration, the
 * video start and end times and a list of cuts. The four setters raise PropertyChanged with the
 * property's own name, so bound controls refresh. Clean resets every value without raising any
 * event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using MovieStudio.TimelinePanel;
using static MovieStudio.TimelinePanel.AdvCuttingTimelinePanel;

namespace MovieStudio.CutCommercial.Classes
{
	public class CutCommercialsPageData : INotifyPropertyChanged
	{
		#region member

		Peru.Uri m_SourceFilename;
		double m_fDuration;

		double m_fVideoStartTime;
		double m_fVideoEndTime;

		/// <summary>
		/// Created once and never replaced. Cuttings returns this same instance, so callers edit it
		/// directly and no change event fires.
		/// </summary>
		List<Cutting> m_aCuttings = new List<Cutting>();

		#endregion

		#region ctor

        public CutCommercialsPageData() { }

		#endregion

		#region method

        public void Clean()
        {
            m_SourceFilename = null;
            m_fDuration = 0;
            // Empties the existing list rather than allocating a new one, so references obtained
            // earlier from Cuttings see the cleared list.
            m_aCuttings.Clear();
            m_fVideoStartTime = 0;
            m_fVideoEndTime = 0;
        }

		#endregion

		#region properties

        public object RootItems
        {
            // Always null; nothing in this class fills it.
            get { return null; }
        }

		public double VideoStartTime
		{
			get
			{
				return m_fVideoStartTime;
			}
			set
			{
				m_fVideoStartTime = value;
				firePropertyChanged( "VideoStartTime" );
			}
		}

		public double VideoEndTime
		{
			get
			{
				return m_fVideoEndTime;
			}
			set
			{
				m_fVideoEndTime = value;
				firePropertyChanged( "VideoEndTime" );
			}
		}

		public List<Cutting> Cuttings
		{
			get
			{
				return m_aCuttings;
			}
		}

		public Peru.Uri SourceFilename
		{
			get
			{
				return m_SourceFilename;
			}

			set
			{
				m_SourceFilename = value;
				firePropertyChanged( "SourceFilename" );
			}
		}

		public double SourceDuration
		{
			get
			{
				return m_fDuration;
			}

			set
			{
				m_fDuration = value;
				firePropertyChanged( "SourceDuration" );
			}
		}

		#endregion

		#region INotifyPropertyChanged implementation

		/// <summary>
		/// Does nothing when no handler is attached. Otherwise the handlers get this object as
		/// sender and the property name as it appears in the setters.
		/// </summary>
		private void firePropertyChanged( string sName )
		{
			if( PropertyChanged != null )
			{
				PropertyChanged( this, new PropertyChangedEventArgs( sName ) );
			}
		}

		#endregion

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion //INotifyPropertyChanged implementation
	}
}
