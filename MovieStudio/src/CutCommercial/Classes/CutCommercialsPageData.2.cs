/*
 * Holds the state of the commercial-cutting wizard: the source file URI, its duration, the video
 * start and end times and the list of cut ranges. Each scalar setter stores its value and then
 * raises PropertyChanged with the property's name. The event's subscriber list is kept in one
 * delegate field that is swapped without locks. Clean resets every field but raises no
 * notifications. The cut list is handed out by reference, so callers edit it in place without
 * raising any event.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.TimelinePanel;
using System.ComponentModel;
using Peru;

namespace MovieStudio.CutCommercial.Classes
{
    public class CutCommercialsPageData : INotifyPropertyChanged
    {
       /// <summary>
       /// Combined delegate of all PropertyChanged subscribers, null when there are none; only the
       /// event accessors write it.
       /// </summary>
       private PropertyChangedEventHandler               fc;
       private Peru.Uri m_SourceFilename;
       private double                                    m_fDuration;
       private List<AdvCuttingTimelinePanel.Cutting> m_aCuttings = new List<AdvCuttingTimelinePanel.Cutting>();
       private double m_fVideoStartTime;
       private double m_fVideoEndTime;

       #region --- INotifyChanged members ---

       public event PropertyChangedEventHandler             PropertyChanged
       {
          add
          {
             // Lock-free subscribe: build a new combined delegate from a snapshot, publish it only
             // if the field still holds that snapshot, and retry otherwise, so concurrent adds are
             // not lost.
             PropertyChangedEventHandler   fcTemp;
             PropertyChangedEventHandler   fcOld;

             do
             {
                fcTemp = fc;
                fcOld  = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref fc
                                                                                 ,fcTemp + value
                                                                                 ,fcTemp);
             }while(fcOld != fcTemp);
          }

          remove
          {
             // Same compare-and-retry loop as add, but it removes the handler from the snapshot.
             PropertyChangedEventHandler   fcTemp;
             PropertyChangedEventHandler   fcOld;

             do
             {
                fcTemp = fc;
                fcOld  = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref fc
                                                                                 ,fcTemp - value
                                                                                 ,fcTemp);
             }while(fcOld != fcTemp);
          }
       }
       #endregion

       /// <summary>
       /// Clears the list in place rather than replacing it, so code that already holds the
       /// Cuttings reference sees the empty list; no PropertyChanged is raised.
       /// </summary>
       public void Clean()
       {
          m_SourceFilename = null;
          m_fDuration      = 0;
          m_aCuttings.Clear();
          m_fVideoStartTime = 0d;
          m_fVideoEndTime = 0d;
       }

       public Object RootItems
       {
           get
           {
               // Always null here.
               return null;
           }
       }
       public double VideoStartTime
       {
           set
           {
               m_fVideoStartTime = value;
               firePropertyChanged("VideoStartTime");
           }
           get
           {
               return m_fVideoStartTime;
           }
       }
       public double VideoEndTime
       {
           set
           {
               m_fVideoEndTime = value;
               firePropertyChanged("VideoEndTime");
           }
           get
           {
               return m_fVideoEndTime;
           }
       }

       public List<AdvCuttingTimelinePanel.Cutting> Cuttings
       {
          get
          {
             return m_aCuttings;
          }
       }

       public Peru.Uri SourceFilename
       {
          set
          {
             m_SourceFilename = value;
             firePropertyChanged("SourceFilename");
          }
          get
          {
             return m_SourceFilename;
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
             firePropertyChanged("SourceDuration");
          }
       }

       /// <summary>
       /// Raises PropertyChanged with this object as sender, and only when at least one handler is
       /// subscribed.
       /// </summary>
       void firePropertyChanged(string sName)
       {
          if(fc != null)
          {
             fc(this, new PropertyChangedEventArgs(sName));
          }
       }
    }
}
