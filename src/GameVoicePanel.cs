using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// In-match voice panel: a header with the microphone button and the participant count, and a
/// drop-down list of the people in the voice channel, each with a speaking light and a local mute
/// button. It only shows state and reports the player's choices through its events; the Vivox
/// controller does the audio side. It sits on "VoiceParticipantsPanel" with the children "Header"
/// and "ParticipantGrid", which are built here when the scene does not hold them.
/// </summary>
public sealed class GameVoicePanel : MonoBehaviour
{
    public sealed class Participant
    {
        public Participant(string playerId, string displayName)
        {
            PlayerId = playerId;
            DisplayName = displayName;
        }

        public string PlayerId { get; }
        public string DisplayName { get; }
    }

    private sealed class Row
    {
        public GameObject Root;
        public Image Light;
        public TMP_Text Name;
        public TMP_Text MuteLabel;
    }

    private static readonly Color Fill = new Color(0.085f, 0.075f, 0.07f, 0.92f);
    private static readonly Color ButtonFill = new Color(0.20f, 0.16f, 0.11f, 1f);
    private static readonly Color Bone = new Color(0.96f, 0.90f, 0.76f, 1f);
    private static readonly Color LiveColor = new Color(0.18f, 0.62f, 0.36f, 1f);
    private static readonly Color MutedColor = new Color(0.62f, 0.20f, 0.16f, 1f);
    private static readonly Color NoPermissionColor = new Color(0.35f, 0.35f, 0.35f, 1f);
    private static readonly Color SilentLight = new Color(0.25f, 0.25f, 0.25f, 1f);
    private static readonly Color SpeakingLight = new Color(0.35f, 1f, 0.45f, 1f);

    private const float HeaderHeight = 60f;
    private const float RowHeight = 42f;
    private const float RowSpacing = 4f;

    public static GameVoicePanel Instance { get; private set; }

    /// <summary>The player muted (true) or unmuted the microphone with the panel's button.</summary>
    public event Action<bool> MicrophoneMuteChanged;
    /// <summary>The microphone button was pressed while permission is missing.</summary>
    public event Action MicrophonePermissionRequested;
    /// <summary>A participant (player id) was muted (true) or unmuted for this player only.</summary>
    public event Action<string, bool> ParticipantMuteChanged;

    public bool IsMicrophoneMuted { get; private set; }

    private readonly Dictionary<string, Row> rows = new Dictionary<string, Row>(StringComparer.Ordinal);
    /// <summary>
    /// Kept across list refreshes, so someone who leaves and rejoins is still muted.
    /// </summary>
    private readonly HashSet<string> locallyMuted = new HashSet<string>(StringComparer.Ordinal);
    private RectTransform root;
    private RectTransform header;
    private RectTransform grid;
    private Button microphoneButton;
    private TMP_Text microphoneLabel;
    private TMP_Text listLabel;
    private bool microphoneAllowed;
    private bool expanded;

    /// <summary>
    /// Builds a panel at the top centre of the given parent, for scenes that do not hold one.
    /// </summary>
    public static GameVoicePanel CreateUnder(Transform parent)
    {
        var go = new GameObject("VoiceParticipantsPanel", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -24f);
        rect.sizeDelta = new Vector2(420f, HeaderHeight);
        return go.AddComponent<GameVoicePanel>();
    }

    private void Awake()
    {
        Instance = this;
        Build();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Build()
    {
        root = transform as RectTransform;
        header = transform.Find("Header") as RectTransform;
        if (header == null)
        {
            header = Box("Header", transform, Fill).GetComponent<RectTransform>();
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = Vector2.one;
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, HeaderHeight);
        }

        var title = Label(header, "Title", "SESLİ SOHBET", 22f);
        title.rectTransform.anchorMin = Vector2.zero;
        title.rectTransform.anchorMax = new Vector2(0.45f, 1f);
        title.rectTransform.offsetMin = title.rectTransform.offsetMax = Vector2.zero;

        var list = Box("ParticipantsButton", header, ButtonFill);
        var listRect = (RectTransform)list.transform;
        listRect.anchorMin = new Vector2(0.45f, 0f);
        listRect.anchorMax = new Vector2(0.8f, 1f);
        listRect.offsetMin = new Vector2(4f, 6f);
        listRect.offsetMax = new Vector2(-4f, -6f);
        list.AddComponent<Button>().onClick.AddListener(ToggleList);
        listLabel = Label(list.transform, "Text", "KİŞİLER (0)", 20f);
        Stretch(listLabel.rectTransform);

        var microphone = Box("MicrophoneButton", header, NoPermissionColor);
        var microphoneRect = (RectTransform)microphone.transform;
        microphoneRect.anchorMin = new Vector2(0.8f, 0f);
        microphoneRect.anchorMax = Vector2.one;
        microphoneRect.offsetMin = new Vector2(4f, 6f);
        microphoneRect.offsetMax = new Vector2(-6f, -6f);
        microphoneButton = microphone.AddComponent<Button>();
        microphoneButton.onClick.AddListener(OnMicrophoneClicked);
        microphoneLabel = Label(microphone.transform, "Text", "İZİN", 20f);
        Stretch(microphoneLabel.rectTransform);

        grid = transform.Find("ParticipantGrid") as RectTransform;
        if (grid == null)
        {
            grid = Box("ParticipantGrid", transform, Fill).GetComponent<RectTransform>();
            grid.gameObject.AddComponent<GridLayoutGroup>().spacing = new Vector2(RowSpacing, RowSpacing);
        }

        RefreshMicrophone();
        ApplyDropdownLayout();
    }

    public void SetMicrophonePermissionState(bool granted)
    {
        microphoneAllowed = granted;
        RefreshMicrophone();
    }

    /// <summary>
    /// Changes the shown state only; MicrophoneMuteChanged is raised by the button alone.
    /// </summary>
    public void SetMicrophoneMuted(bool muted)
    {
        IsMicrophoneMuted = muted;
        RefreshMicrophone();
    }

    public bool IsParticipantLocallyMuted(string playerId)
    {
        return locallyMuted.Contains(playerId);
    }

    /// <summary>
    /// Rows keep their order as given. Rows of people no longer listed are removed; ids that are
    /// not listed are ignored by the activity updates.
    /// </summary>
    public void SetParticipants(List<Participant> participants)
    {
        var listed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var participant in participants)
        {
            if (!listed.Add(participant.PlayerId)) continue;
            if (!rows.TryGetValue(participant.PlayerId, out var row))
                rows[participant.PlayerId] = row = CreateRow(participant.PlayerId);
            row.Name.text = participant.DisplayName;
            row.Root.transform.SetSiblingIndex(listed.Count - 1);
        }

        foreach (var playerId in new List<string>(rows.Keys))
        {
            if (listed.Contains(playerId)) continue;
            Destroy(rows[playerId].Root);
            rows.Remove(playerId);
        }

        listLabel.text = "KİŞİLER (" + rows.Count + ")";
        ApplyDropdownLayout();
    }

    /// <summary>
    /// The light is grey while silent and grows brighter with the audio energy (0..1) while speaking.
    /// </summary>
    public void SetParticipantVoiceActivity(string playerId, bool speaking, float energy)
    {
        if (playerId == null || !rows.TryGetValue(playerId, out var row)) return;
        row.Light.color = speaking
            ? Color.Lerp(LiveColor, SpeakingLight, Mathf.Clamp01(energy))
            : SilentLight;
    }

    /// <summary>
    /// Hangs the participant list below the header, one full-width row per participant. It is shown
    /// only while opened and not empty. The game layout calls this after sizing the panel.
    /// </summary>
    public void ApplyDropdownLayout()
    {
        if (grid == null) return;
        float width = root != null ? Mathf.Max(120f, root.rect.width) : 420f;
        grid.anchorMin = new Vector2(0f, 1f);
        grid.anchorMax = Vector2.one;
        grid.pivot = new Vector2(0.5f, 1f);
        grid.anchoredPosition = new Vector2(0f, -(HeaderHeight + RowSpacing));
        grid.sizeDelta = new Vector2(0f, rows.Count * (RowHeight + RowSpacing) + RowSpacing);
        var layout = grid.GetComponent<GridLayoutGroup>();
        if (layout != null)
            layout.cellSize = new Vector2(width - RowSpacing * 2f, RowHeight);
        grid.gameObject.SetActive(expanded && rows.Count > 0);
        grid.SetAsLastSibling();
    }

    public void DockMicrophone(RectTransform host)
    {
        DockMicrophone(host, 34f, new Vector2(-8f, -8f));
    }

    /// <summary>
    /// Moves the microphone button into the top-right corner of another panel (a score table), as a
    /// square of the given size; the rest of the voice panel stays where it is.
    /// </summary>
    public void DockMicrophone(RectTransform host, float size, Vector2 offset)
    {
        if (host == null || microphoneButton == null) return;
        var rect = (RectTransform)microphoneButton.transform;
        rect.SetParent(host, false);
        rect.anchorMin = rect.anchorMax = Vector2.one;
        rect.pivot = Vector2.one;
        rect.anchoredPosition = offset;
        rect.sizeDelta = new Vector2(size, size);
        rect.SetAsLastSibling();
    }

    private void OnMicrophoneClicked()
    {
        // Without permission the button asks for it; the controller answers through
        // SetMicrophonePermissionState.
        if (!microphoneAllowed)
        {
            MicrophonePermissionRequested?.Invoke();
            return;
        }

        SetMicrophoneMuted(!IsMicrophoneMuted);
        MicrophoneMuteChanged?.Invoke(IsMicrophoneMuted);
    }

    private void ToggleList()
    {
        expanded = !expanded;
        ApplyDropdownLayout();
    }

    private void ToggleParticipantMute(string playerId)
    {
        bool muted = !locallyMuted.Contains(playerId);
        if (muted) locallyMuted.Add(playerId);
        else locallyMuted.Remove(playerId);
        if (rows.TryGetValue(playerId, out var row)) RefreshRow(playerId, row);
        ParticipantMuteChanged?.Invoke(playerId, muted);
    }

    private void RefreshMicrophone()
    {
        if (microphoneButton == null) return;
        microphoneButton.GetComponent<Image>().color = !microphoneAllowed ? NoPermissionColor
            : IsMicrophoneMuted ? MutedColor : LiveColor;
        microphoneLabel.text = !microphoneAllowed ? "İZİN" : IsMicrophoneMuted ? "KAPALI" : "AÇIK";
    }

    private Row CreateRow(string playerId)
    {
        var row = new Row { Root = Box("Participant", grid, ButtonFill) };
        row.Light = Box("Speaking", row.Root.transform, SilentLight).GetComponent<Image>();
        var lightRect = row.Light.rectTransform;
        lightRect.anchorMin = lightRect.anchorMax = new Vector2(0f, 0.5f);
        lightRect.pivot = new Vector2(0f, 0.5f);
        lightRect.anchoredPosition = new Vector2(10f, 0f);
        lightRect.sizeDelta = new Vector2(16f, 16f);

        row.Name = Label(row.Root.transform, "Name", "", 20f);
        row.Name.alignment = TextAlignmentOptions.MidlineLeft;
        row.Name.rectTransform.anchorMin = Vector2.zero;
        row.Name.rectTransform.anchorMax = new Vector2(0.68f, 1f);
        row.Name.rectTransform.offsetMin = new Vector2(34f, 0f);
        row.Name.rectTransform.offsetMax = Vector2.zero;

        var mute = Box("MuteButton", row.Root.transform, ButtonFill);
        var muteRect = (RectTransform)mute.transform;
        muteRect.anchorMin = new Vector2(0.68f, 0f);
        muteRect.anchorMax = Vector2.one;
        muteRect.offsetMin = new Vector2(4f, 4f);
        muteRect.offsetMax = new Vector2(-4f, -4f);
        mute.AddComponent<Button>().onClick.AddListener(() => ToggleParticipantMute(playerId));
        row.MuteLabel = Label(mute.transform, "Text", "", 18f);
        Stretch(row.MuteLabel.rectTransform);
        RefreshRow(playerId, row);
        return row;
    }

    private void RefreshRow(string playerId, Row row)
    {
        row.MuteLabel.text = locallyMuted.Contains(playerId) ? "SESİ AÇ" : "SUSTUR";
    }

    private static GameObject Box(string name, Transform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        return go;
    }

    private static TMP_Text Label(Transform parent, string name, string text, float size)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var label = go.GetComponent<TMP_Text>();
        UiFont.Apply(label);
        label.text = text;
        label.fontSize = size;
        label.color = Bone;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.enableAutoSizing = true;
        label.fontSizeMin = 12f;
        label.fontSizeMax = size;
        label.raycastTarget = false;
        return label;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
