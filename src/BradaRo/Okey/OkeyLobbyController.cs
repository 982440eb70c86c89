/*
 * Runs the Okey lobby screen. On start it clones two variant toggle buttons from a duration
 * button, asks the match service for the player's running Okey match, lists the group's open Okey
 * challenges as clickable rows, and then repeats the listing every three seconds. The chosen
 * variant is stored in PlayerPrefs and decides whether a new table is standard or 101. Rows are
 * rebuilt from scratch on each load, and the loadInProgress flag allows only one pending challenge
 * request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BradaRo.Okey
{
	public class OkeyLobbyController : MonoBehaviour
	{
		[SerializeField] TMP_Text groupTitleText;
		[SerializeField] TMP_Text statusText;
		[SerializeField] Transform tablesContent;
		const float RefreshIntervalSeconds = 3f;

		Coroutine refreshRoutine;
		bool loadInProgress;

		const string VariantKey = "OkeyLobbyVariant";
		/// <summary>
		/// Any stored value other than YuzBir, including a missing key, reads as Standard.
		/// </summary>
		static OkeyVariant SelectedVariant => PlayerPrefs.GetInt(VariantKey, (int)OkeyVariant.Standard) == (int)OkeyVariant.YuzBir ? OkeyVariant.YuzBir : OkeyVariant.Standard;
		Button standardButton, yuzBirButton;
		string resumeMatchId, resumeGameType;
		MatchLobbyDto[] watchable;
		const bool SpectatingEnabled = false;

		/// <summary>
		/// Awake runs before Start, so the API singletons exist when Start sends its requests.
		/// </summary>
		void Awake() { EnsureApis(); }

		void Start()
		{
			SelectedGameContext.Select(AppGameType.Okey);
			MasteryCertificateOverlay.Attach(transform, AppGameType.Okey);
			BradaRo.King.KingBurgundyTheme.Apply(transform, "SceneThemes/OkeyLobby");
			OkeyLobbyTheme.Apply(transform);
			GameNightBanner.Attach(transform, AppGameType.Okey);
			if (groupTitleText != null) groupTitleText.text = PlayerPrefs.GetString("SelectedGroupName", "OKEY MASALARI");
			CreateVariantButtons();
			ResumeActiveMatch();
			LoadWatchable();
			LoadTables();
			refreshRoutine = StartCoroutine(RefreshLoop());
		}

		void OnDestroy() { if (refreshRoutine != null) StopCoroutine(refreshRoutine); }

		void CreateVariantButtons()
		{
			// The object named Duration30Button is cloned as the template. If it is absent, no
			// variant buttons exist and Tint skips the null fields.
			Transform template = transform.Find("Duration30Button");
			if (template == null) return;
			RectTransform content = tablesContent as RectTransform;
			if (content != null) { content.sizeDelta = new Vector2(content.sizeDelta.x, 270f); content.anchoredPosition = new Vector2(content.anchoredPosition.x, 40f); }
			standardButton = CreateVariantButton(template, "VariantStandardButton", "STANDART", -115f, OkeyVariant.Standard);
			yuzBirButton = CreateVariantButton(template, "VariantYuzBirButton", "101", 115f, OkeyVariant.YuzBir);
			RefreshVariantButtons();
		}

		Button CreateVariantButton(Transform template, string objectName, string caption, float x, OkeyVariant variant)
		{
			GameObject clone = Instantiate(template.gameObject, template.parent, false);
			clone.name = objectName;
			RectTransform rect = clone.GetComponent<RectTransform>();
			rect.anchoredPosition = new Vector2(x, -128f);
			rect.sizeDelta = new Vector2(210f, 58f);
			Button button = clone.GetComponent<Button>();
			// A fresh click event drops the listeners copied from the template, so a variant
			// button only stores the variant.
			button.onClick = new Button.ButtonClickedEvent();
			button.onClick.AddListener(() =>
			{
				PlayerPrefs.SetInt(VariantKey, (int)variant);
				PlayerPrefs.Save();
				RefreshVariantButtons();
			});
			TMP_Text label = clone.GetComponentInChildren<TMP_Text>(true);
			if (label != null) { label.text = caption; label.rectTransform.sizeDelta = rect.sizeDelta; }
			return button;
		}

		void RefreshVariantButtons()
		{
			Tint(standardButton, SelectedVariant == OkeyVariant.Standard);
			Tint(yuzBirButton, SelectedVariant == OkeyVariant.YuzBir);
		}

		static void Tint(Button button, bool selected)
		{
			if (button == null) return;
			var group = button.GetComponent<CanvasGroup>();
			if (group == null) group = button.gameObject.AddComponent<CanvasGroup>();
			// Unselected buttons fade to 45% opacity. A CanvasGroup is added the first time if the
			// clone has none.
			group.alpha = selected ? 1f : 0.45f;
			TMP_Text caption = button.GetComponentInChildren<TMP_Text>(true);
			if (caption != null) caption.color = selected ? new Color(1f, 0.86f, 0.45f) : Color.white;
		}

		void ResumeActiveMatch()
		{
			if (MatchApi.Instance == null || !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId) || !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out Guid groupId)) return;
			StartCoroutine(MatchApi.Instance.GetActivePlayerMatch(playerId, groupId, match =>
			{
				// Non-Okey matches are ignored, so a running match of another game never gives a
				// resume row.
				if (match == null || string.IsNullOrWhiteSpace(match.matchId) || !AppGameTypeRouting.IsOkey(match.gameType)) return;
				resumeMatchId = match.matchId;
				resumeGameType = match.gameType;
				// If a table load is already pending, this call returns at once, and the resume
				// row appears on the next refresh.
				LoadTables();
			}));
		}

		IEnumerator RefreshLoop()
		{
			WaitForSeconds wait = new WaitForSeconds(RefreshIntervalSeconds);
			while (true) { yield return wait; LoadWatchable(); LoadTables(); }
		}

		void LoadWatchable()
		{
		}

		void WatchableLoaded(MatchListResponse response)
		{
			watchable = response?.matches;
		}

		public void LoadTables()
		{
			// While a request is pending, calls from the refresh loop, the resume lookup or table
			// creation are dropped, not queued.
			if (loadInProgress) return;
			if (ChallengeApi.Instance == null || !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out Guid groupId))
			{
				SetStatus("Grup bilgisi bulunamadı.");
				return;
			}

			loadInProgress = true;
			StartCoroutine(ChallengeApi.Instance.GetActiveGroupChallenges(groupId, response =>
			{
				loadInProgress = false;
				// Row order is the resume row first, then open tables, then watchable matches,
				// which skip the resumed match.
				ClearRows();
				if (!string.IsNullOrEmpty(resumeMatchId)) CreateRow("SÜREN MAÇINA DÖN  •  " + VariantName(resumeGameType), () => OkeyTableLobbyController.OpenGame(resumeMatchId, resumeGameType));

				int count = 0;
				if (response?.challenges != null)
					foreach (ChallengeApi.ChallengeDto challenge in response.challenges)
						if (AppGameTypeRouting.IsOkey(challenge.gameType))
						{
							CreateTableRow(challenge);
							count++;
						}
				int watchableCount = 0;
				if (watchable != null)
					foreach (MatchLobbyDto match in watchable)
						if (AppGameTypeRouting.IsOkey(match.gameType) && match.matchId != resumeMatchId)
						{
							MatchLobbyDto watched = match;
							CreateRow("İZLE  •  " + VariantName(match.gameType) + "  •  " + match.PlayerNames(), () => OpenWatch(watched));
							watchableCount++;
						}
				string status = count == 0 ? "Açık okey masası yok. Türü seçip süreye basarak masa açabilirsin." : count + " açık okey masası";
				// Example: 2 tables and 1 match give the table count and the watch message joined
				// by a bullet. 0 tables and 1 match show only the watch message.
				if (watchableCount > 0) status = (count == 0 ? "" : status + "  •  ") + watchableCount + " maç oynanıyor: izlemek için dokun.";
				SetStatus(status);
			}));
		}

		public void CreateTable15() { CreateTable(15); }
		public void CreateTable30() { CreateTable(30); }
		public void CreateTable45() { CreateTable(45); }
		public void CreateTable60() { CreateTable(60); }
		public void BackToGroups()
		{
			SceneManager.LoadScene(SelectedGameContext.MyGroupsScene);
		}

		void CreateTable(int validMinutes)
		{
			if (ChallengeApi.Instance == null || !Guid.TryParse(PlayerPrefs.GetString("SelectedGroupId", ""), out Guid groupId) || !Guid.TryParse(PlayerPrefs.GetString("PlayerId", ""), out Guid playerId))
			{
				SetStatus("Okey masası açılamadı.");
				return;
			}
			AppGameType type = SelectedVariant == OkeyVariant.YuzBir ? AppGameType.Okey101 : AppGameType.Okey;
			StartCoroutine(ChallengeApi.Instance.CreateGroupChallenge(groupId, playerId, validMinutes, (success, message) =>
			{
				SetStatus(success ? "Okey masası açıldı." : message);
				// The list reloads after both success and failure.
				LoadTables();
			}, type));
		}

		void CreateTableRow(ChallengeApi.ChallengeDto challenge)
		{
			// participantCount is clamped to 1..4, so 0 shows as 1/4. A click stores the challenge
			// id and then loads OkeyTableLobby.
			CreateRow(challenge.createdByDisplayName + "  •  " + VariantName(challenge.gameType) + "  •  " + Mathf.Clamp(challenge.participantCount, 1, 4) + "/4  •  " + challenge.secondsLeft + " sn",
				() => { PlayerPrefs.SetString("SelectedOkeyChallengeId", challenge.challengeId); PlayerPrefs.Save(); SceneManager.LoadScene("OkeyTableLobby"); });
		}

		static void OpenWatch(MatchLobbyDto match)
		{
			OkeyVariant variant = AppGameTypeRouting.Parse(match.gameType) == AppGameType.Okey101 ? OkeyVariant.YuzBir : OkeyVariant.Standard;
			OkeyPlayContext.BeginWatch(match.matchId, variant);
			SceneManager.LoadScene("OkeyGame");
		}

		void CreateRow(string caption, UnityAction onClick)
		{
			if (tablesContent == null) return;
			// LayoutElement fixes each row at 92 high so the container can stack them.
			GameObject row = new GameObject("OkeyTableRow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(LayoutElement));
			row.transform.SetParent(tablesContent, false);
			row.GetComponent<Image>().color = new Color(0.05f, 0.2f, 0.22f, 1f);
			LayoutElement layout = row.GetComponent<LayoutElement>();
			layout.preferredHeight = 92f;
			layout.minHeight = 92f;

			GameObject label = new GameObject("Text (TMP)", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
			label.transform.SetParent(row.transform, false);
			RectTransform labelRect = label.GetComponent<RectTransform>();
			labelRect.anchorMin = Vector2.zero;
			labelRect.anchorMax = Vector2.one;
			labelRect.offsetMin = new Vector2(25f, 0f);
			labelRect.offsetMax = new Vector2(-25f, 0f);
			TextMeshProUGUI labelText = label.GetComponent<TextMeshProUGUI>();
			labelText.text = caption;
			labelText.fontSize = 28f;
			// Long captions shrink from 28 to 18, then get cut with an ellipsis on one line.
			labelText.enableAutoSizing = true;
			labelText.fontSizeMin = 18f;
			labelText.fontSizeMax = 28f;
			labelText.textWrappingMode = TextWrappingModes.NoWrap;
			labelText.overflowMode = TextOverflowModes.Ellipsis;
			labelText.alignment = TextAlignmentOptions.MidlineLeft;
			labelText.color = Color.white;
			// The label ignores raycasts so taps reach the row's Button.
			labelText.raycastTarget = false;
			UiFont.Apply(labelText);
			Button button = row.GetComponent<Button>();
			BradaRo.King.KingBurgundyTheme.StyleButton(button);
			button.onClick.AddListener(onClick);
		}

		public static string VariantName(string gameType) => AppGameTypeRouting.Parse(gameType) == AppGameType.Okey101 ? "101" : "Standart";

		void ClearRows()
		{
			if (tablesContent == null) return;
			// Destroy is deferred to frame end, so childCount stays unchanged while the loop runs.
			for (int i = tablesContent.childCount - 1; i >= 0; i--) Destroy(tablesContent.GetChild(i).gameObject);
		}

		void SetStatus(string message)
		{
			if (statusText != null) statusText.text = message;
		}

		static void EnsureApis()
		{
			if (ChallengeApi.Instance == null) new GameObject("ChallengeApi").AddComponent<ChallengeApi>();
			if (MatchApi.Instance == null) new GameObject("MatchApi").AddComponent<MatchApi>();
		}
	}

	public static class OkeyLobbyTheme
	{
		static readonly Color Panel = new Color(0.030f, 0.120f, 0.135f);
		static readonly Color Inset = new Color(0.015f, 0.070f, 0.080f);
		static readonly Color Seat = new Color(0.050f, 0.180f, 0.200f);

		public static void Apply(Transform sceneContent)
		{
			if (sceneContent == null) return;
			// Searches from the hierarchy root, so matching images outside sceneContent are
			// recolored too.
			foreach (Image image in sceneContent.root.GetComponentsInChildren<Image>(true))
			{
				string name = image.gameObject.name;
				if (name == "Content") image.color = Panel;
				else if (name == "TablesContent") image.color = Inset;
				else if (name.StartsWith("Seat")) image.color = Seat;
			}
		}
	}
}
