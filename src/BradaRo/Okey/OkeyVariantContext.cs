/*
 * Stores the chosen Okey variant in PlayerPrefs and reads it back, treating any value other than
 * YuzBir as Standard.
 */
using UnityEngine;

namespace BradaRo.Okey
{
	public static class OkeyVariantContext
	{
		const string PreferenceKey = "OkeyVariant";
		public static OkeyVariant Current => PlayerPrefs.GetInt(PreferenceKey, (int)OkeyVariant.Standard) == (int)OkeyVariant.YuzBir ? OkeyVariant.YuzBir : OkeyVariant.Standard;
		public static void Select(OkeyVariant variant)
		{
			PlayerPrefs.SetInt(PreferenceKey, (int)variant);
			PlayerPrefs.Save();
		}
	}
}
