/*
 * Wraps a native video clip item and adds a managed speed-change factor that converts times
 * between native source time and edited time. Native source duration and start time are divided by
 * the factor when read, and the start time is multiplied by it when written. The factor changes
 * when a VideoSpeedEffect is added or removed, which also rescales Duration so the same span of
 * source is covered. It is also set directly on clones. VideoEndTime is cached and recomputed as
 * VideoStartTime plus Duration whenever the start time or end time changes.
 */
using MovieStudio.Interop;
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData {
	public class VideoItemData : ImageEffectItemData {
		public VideoItemData() : base(IntPtr.Zero) {
			instance = createNativeClass("CVideoItemData");
		}

		public VideoItemData(IntPtr _instance) : base(_instance) {
		}

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_Init", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoItemData_Init(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI, double fVideoSourceDuration);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getURI", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CVideoItemData_getURI(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getVideoSourceDuration", CallingConvention=CallingConvention.StdCall)]
		private static extern double moviestudio_CVideoItemData_getVideoSourceDuration(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getVideoStartTime", CallingConvention=CallingConvention.StdCall)]
		private static extern double moviestudio_CVideoItemData_getVideoStartTime(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_setVideoStartTime", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoItemData_setVideoStartTime(IntPtr pInstance, double fVideoStartTime);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getForcedPixelAspectNum", CallingConvention=CallingConvention.StdCall)]
		private static extern int moviestudio_CVideoItemData_getForcedPixelAspectNum(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_setForcedPixelAspectNum", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoItemData_setForcedPixelAspectNum(IntPtr pInstance, int nForcedPixelAspectNum);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getForcedPixelAspectDen", CallingConvention=CallingConvention.StdCall)]
		private static extern int moviestudio_CVideoItemData_getForcedPixelAspectDen(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_setForcedPixelAspectDen", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoItemData_setForcedPixelAspectDen(IntPtr pInstance, int nForcedPixelAspectNum);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getAudioEffectCount", CallingConvention=CallingConvention.StdCall)]
		private static extern int moviestudio_CVideoItemData_getAudioEffectCount(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getAudioEffect", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CVideoItemData_getAudioEffect(IntPtr pInstance, int i);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_addAudioEffect", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoItemData_addAudioEffect(IntPtr pInstance, IntPtr pEffect);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_removeAudioEffect", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoItemData_removeAudioEffect(IntPtr pInstance, int i);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_getSubtitle", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CVideoItemData_getSubtitle(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoItemData_setSubtitle", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoItemData_setSubtitle(IntPtr pInstance, IntPtr pSubtitleItem);

		/// <summary>
		/// -1 marks the end time as not yet computed, so the first VideoEndTime read calculates it.
		/// </summary>
		private double m_fVideoEndTime=-1;

		/// <summary>
		/// Managed-only factor that is never sent to the native object; the value 1 leaves all
		/// times unscaled.
		/// </summary>
		private double m_fSpeedChangeFactor=1;

		/// <summary>
		/// The native object receives the URI text and the source duration, then Duration is set to
		/// the whole source length.
		/// </summary>
		public void Init(Peru.Uri URI, double VideoSourceDuration) {
			moviestudio_CVideoItemData_Init(Instance, URI.ToString(), VideoSourceDuration);
			firePropertyChanged("URI");
			firePropertyChanged("VideoSourceDuration");
			Duration=VideoSourceDuration;
		}

		/// <summary>
		/// The last VideoStartTime assignment recomputes VideoEndTime from both the new start time
		/// and the new Duration.
		/// </summary>
		public void Init(Peru.Uri URI, double VideoSourceDuration, double videoStartTime, double videoDuration) {
			moviestudio_CVideoItemData_Init(Instance, URI.ToString(), VideoSourceDuration);
			firePropertyChanged("URI");
			firePropertyChanged("VideoSourceDuration");
			VideoStartTime=videoStartTime;
			Duration=videoDuration;
			VideoStartTime=videoStartTime;
		}

		public Peru.Uri URI {
			get {
				return new Peru.Uri(Peru.String.getString(moviestudio_CVideoItemData_getURI(Instance)));
			}
		}

		public double VideoSourceDuration {
			get {
				// Example: a native source duration of 20 with a factor of 2 reads as 10.
				return moviestudio_CVideoItemData_getVideoSourceDuration(Instance)/m_fSpeedChangeFactor;
			}
		}

		public double VideoStartTime {
			get {
				return moviestudio_CVideoItemData_getVideoStartTime(Instance)/m_fSpeedChangeFactor;
			}
			set {
				// Stored in native source time: with a factor of 2, setting 5 stores 10 and the
				// getter divides it back to 5. The cached end time is refreshed afterwards.
				moviestudio_CVideoItemData_setVideoStartTime(Instance, value*m_fSpeedChangeFactor);
				firePropertyChanged("VideoStartTime");
				UpdateVideoEndTime();
			}
		}

		public double VideoEndTime {
			get {
				// Computed lazily on the first read, while the cache still holds the -1 marker.
				if (m_fVideoEndTime<0.0) {
					UpdateVideoEndTime();
				}
				return m_fVideoEndTime;
			}
		}

		/// <summary>
		/// Keeps the video end time in step with every end-time update made by the base.
		/// </summary>
		protected override void UpdateEndTime() {
			base.UpdateEndTime();
			UpdateVideoEndTime();
		}

		private void UpdateVideoEndTime() {
			// Uses the scaled VideoStartTime, so both terms are in edited-time units.
			m_fVideoEndTime=VideoStartTime+Duration;
			firePropertyChanged("VideoEndTime");
		}

		public override void AddEffect(VideoEffect effect) {
			// The base adds the effect first; only a VideoSpeedEffect changes the factor, and its
			// SpeedFactor becomes the new value.
			base.AddEffect(effect);
			var speedEffect = effect as VideoSpeedEffect;
			if (speedEffect != null) {
				ChangeSpeedChangeFactor(speedEffect.SpeedFactor);
			}
		}

		public override void RemoveEffect(int i) {
			// Checked before the base removal, because afterwards index i no longer refers to this
			// effect. Removing a speed effect sets the factor back to 1.
			if ((GetEffect(i) as VideoSpeedEffect) != null) {
				ChangeSpeedChangeFactor(1.0);
			}
			base.RemoveEffect(i);
		}

		private void ChangeSpeedChangeFactor(double fValue) {
			// Undoes the old factor to recover the unscaled duration, then applies the new one.
			// Duration 10 at factor 1 becomes 5 at factor 2, and going back to 1 turns 5 into 10
			// again.
			double durationWithoutSpeedChange=Duration*m_fSpeedChangeFactor;
			m_fSpeedChangeFactor=fValue;
			Duration=durationWithoutSpeedChange/m_fSpeedChangeFactor;
			// Refreshes the end times, including VideoEndTime, after Duration has changed.
			UpdateEndTime();
		}

		public double SpeedChangeFactor {
			get {
				return m_fSpeedChangeFactor;
			}
		}

		public int ForcedPixelAspectNum {
			get {
				return moviestudio_CVideoItemData_getForcedPixelAspectNum(Instance);
			}
			set {
				moviestudio_CVideoItemData_setForcedPixelAspectNum(Instance, value);
				firePropertyChanged("ForcedPixelAspectNum");
			}
		}

		public int ForcedPixelAspectDen {
			get {
				return moviestudio_CVideoItemData_getForcedPixelAspectDen(Instance);
			}
			set {
				moviestudio_CVideoItemData_setForcedPixelAspectDen(Instance, value);
				firePropertyChanged("ForcedPixelAspectDen");
			}
		}

		public int AudioEffectCount {
			get {
				return moviestudio_CVideoItemData_getAudioEffectCount(Instance);
			}
		}

		public AudioEffect GetAudioEffect(int i) {
			// The returned handle is wrapped and cast to AudioEffect; the index is not checked on
			// the managed side.
			return (AudioEffect)createObjectFromClassname(moviestudio_CVideoItemData_getAudioEffect(Instance, i));
		}

		public void AddAudioEffect(AudioEffect effect) {
			moviestudio_CVideoItemData_addAudioEffect(Instance, effect.Instance);
		}

		public void RemoveAudioEffect(int i) {
			moviestudio_CVideoItemData_removeAudioEffect(Instance, i);
		}

		public SubtitleItem SubtitleItem {
			get {
				IntPtr instance=moviestudio_CVideoItemData_getSubtitle(Instance);
				// A zero handle means there is no subtitle, and this is returned as null.
				if (instance==IntPtr.Zero) {
					return null;
				}
				return (SubtitleItem)createObjectFromClassname(instance);
			}
			set {
				// Null is sent as a zero handle, so value is never dereferenced in that case.
				if (value==null) {
					moviestudio_CVideoItemData_setSubtitle(Instance, IntPtr.Zero);
				} else {
					moviestudio_CVideoItemData_setSubtitle(Instance, value.Instance);
				}
			}
		}

		public override bool MaxDurationCanBeOverwritten() {
			return true;
		}

		/// <summary>
		/// Uses the speed-adjusted source length, so a factor of 2 halves the suggested maximum.
		/// </summary>
		public override double GetSuggestedMaximumAllowedDuration() {
			return VideoSourceDuration;
		}

		/// <summary>
		/// Write-only setter that stores the factor without rescaling Duration, unlike
		/// ChangeSpeedChangeFactor.
		/// </summary>
		public double SetSpeedChangeFactorDirectForClonedObjectOnly {
			set {
				m_fSpeedChangeFactor=value;
			}
		}
		
		public override ItemData Clone(bool bGenerateNewId) {
			var result = base.Clone(bGenerateNewId) as VideoItemData;
			// Assigns the factor directly, so the clone's Duration is not rescaled through
			// ChangeSpeedChangeFactor.
			result.SetSpeedChangeFactorDirectForClonedObjectOnly = m_fSpeedChangeFactor;
			return result;
		}

		/// <summary>
		/// After the base comparison, an other that is not a VideoItemData sorts after this item
		/// (-1). Otherwise the order is decided by speed factor.
		/// </summary>
		public override int Compare(ItemData other) {
			int basecmp = base.Compare(other);
			if (basecmp!=0) {
				return basecmp;
			}
			var that = other as VideoItemData;
			if (that == null) {
				return -1;
			}
			return this.SpeedChangeFactor.CompareTo(that.SpeedChangeFactor);
		}
	}
}
