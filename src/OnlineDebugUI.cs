/*
 * Keeps a static handle to the latest instance and a text element that Awake clears and hides;
 * Write only logs its text to the Unity console and warns when no text element is assigned.
 */
using TMPro;
using UnityEngine;

public class OnlineDebugUI : MonoBehaviour
{
    public static OnlineDebugUI Instance { get; private set; }

    [SerializeField] private TMP_Text debugText;

    private void Awake()
    {
        Instance = this;

        if (debugText != null)
        {
            debugText.text = string.Empty;
            debugText.gameObject.SetActive(false);
        }
        else
        {
            Debug.LogWarning("OnlineDebugUI debugText bağlı değil!");
        }
    }

    public void Write(string text)
    {
        Debug.Log("OnlineDebugUI Write: " + text);

        if (debugText == null)
        {
            Debug.LogWarning("OnlineDebugUI debugText yok!");
        }
    }
}
