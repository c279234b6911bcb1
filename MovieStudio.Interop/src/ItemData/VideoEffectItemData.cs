/*
 * Wraps a native item that holds one optional video effect, plus three values kept only in managed
 * fields: a text id, a default text and a filter effect type. The effect is read, set and removed
 * through the native object, and GetEffect returns null when the native side has none. Because the
 * three values live outside the native object, Clone copies them onto the copy by hand. Compare
 * orders by them after the base comparison.
 */
using MovieStudio.Interop;
using System;
using System.Runtime.InteropServices;
using static MovieStudio.Interop.Constants;

namespace MovieStudio.Interop.ItemData {
	public class VideoEffectItemData : ReferenceItemData {
		/// <summary>
		/// Both constructors start the managed fields at empty strings and zero, so Clone and
		/// Compare begin from non-null text.
		/// </summary>
		public VideoEffectItemData() : base(IntPtr.Zero) {
			instance = createNativeClass("CVideoEffectItemData");
			m_sTextId = "";
			m_sDefaultText = "";
			m_nFilterEffectType = 0;
		}

		public VideoEffectItemData(IntPtr _instance) : base(_instance) {
			m_sTextId = "";
			m_sDefaultText = "";
			m_nFilterEffectType = 0;
		}

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffectItemData_hasEffect", CallingConvention=CallingConvention.StdCall)]
		private static extern MovieStudioBool moviestudio_CVideoEffectItemData_hasEffect(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffectItemData_getEffect", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CVideoEffectItemData_getEffect(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffectItemData_setEffect", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoEffectItemData_setEffect(IntPtr pInstance, IntPtr pEffectInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoEffectItemData_removeEffect", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoEffectItemData_removeEffect(IntPtr pInstance);

		/// <summary>
		/// Kept only in this wrapper; never passed to the native object.
		/// </summary>
		private string m_sTextId;

		private string m_sDefaultText;

		private int m_nFilterEffectType;

		public bool HasEffect {
			get {
				// Converter maps the native MovieStudioBool result to a bool.
				return Converter.Convert(moviestudio_CVideoEffectItemData_hasEffect(Instance));
			}
		}

		public VideoEffect GetEffect() {
			IntPtr instance=moviestudio_CVideoEffectItemData_getEffect(Instance);
			// A zero handle means the native item has no effect, and this is reported as null.
			if (instance==IntPtr.Zero) {
				return null;
			}
			// createObjectFromClassname builds a wrapper for the handle; the cast throws
			// InvalidCastException if that wrapper is not a VideoEffect.
			return (VideoEffect)createObjectFromClassname(instance);
		}

		public void SetEffect(VideoEffect effect) {
			// Only the handle is passed, so a null effect throws NullReferenceException on
			// effect.Instance before any native call.
			moviestudio_CVideoEffectItemData_setEffect(Instance, effect.Instance);
		}


		public void RemoveEffect() {
			moviestudio_CVideoEffectItemData_removeEffect(Instance);
		}

		public string TextId {
			get {
				return m_sTextId;
			}
			set {
				m_sTextId = value;
			}
		}

		public string DefaultText {
			get {
				return m_sDefaultText;
			}
			set {
				m_sDefaultText = value;
			}
		}

		public int FilterEffectType {
			get {
				return m_nFilterEffectType;
			}
			set {
				m_nFilterEffectType = value;
			}
		}

		/// <summary>
		/// base.Clone produces the copy, and the three managed-only values are then copied across
		/// explicitly.
		/// </summary>
		public override ItemData Clone(bool bGenerateNewId) {
			var result = base.Clone(bGenerateNewId) as VideoEffectItemData;
			result.TextId = this.TextId;
			result.DefaultText = this.DefaultText;
			result.FilterEffectType = this.FilterEffectType;
			return result;
		}

		/// <summary>
		/// Orders first by the base comparison. If other is not a VideoEffectItemData, this item
		/// sorts first (-1). Otherwise it compares TextId, then DefaultText, then FilterEffectType.
		/// For example, equal base and TextIds with DefaultText "a" against "b" give a negative
		/// result.
		/// </summary>
		public override int Compare(ItemData other) {
			int basecmp = base.Compare(other);
			if (basecmp != 0) {
				return basecmp;
			}
			var effectItem = other as VideoEffectItemData;
			if (effectItem == null) {
				return -1;
			}
			basecmp = this.TextId.CompareTo(effectItem.TextId);
			if (basecmp != 0) {
				return basecmp;
			}
			basecmp = this.DefaultText.CompareTo(effectItem.DefaultText);
			if (basecmp != 0) {
				return basecmp;
			}
			return this.FilterEffectType.CompareTo(effectItem.FilterEffectType);
		}

		/// <summary>
		/// Returns a fixed value rather than one derived from the item or its effect.
		/// </summary>
		public override double GetSuggestedMaximumAllowedDuration() {
			return 40000.0;
		}
	}
}
