using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Screen for finding a group by name and sending a join request.
/// </summary>
public class FindGroupController : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField groupNameInput;

    [SerializeField]
    private TMP_Text resultText;

    [SerializeField]
    private GameObject joinButtonObject;

    private string foundGroupId;
    private string foundGroupName;

    private void Start()
    {
        if (GuestAccount.RequireRegisteredAccount("FindFriends"))
            return;

        foreach (TMP_Text text in FindObjectsOfType<TMP_Text>(true))
        {
            string normalized = text.text.Trim();

            if (normalized == "ODA ADI:")
            {
                text.text = "GRUP ADI:";
            }
            else if (normalized == "ODAYA KATIL")
            {
                text.text = "GRUBA KATIL";
            }
            else if (normalized == "ANA MENU" ||
                     normalized == "ANA MENÜ")
            {
                text.text = "GERİ";
            }
            else if (normalized == "Ara..." ||
                     normalized == "ARA...")
            {
                text.text = "ARA";
            }
        }

        if (groupNameInput != null)
        {
            TMP_Text placeholder = groupNameInput.placeholder as TMP_Text;

            if (placeholder != null)
                placeholder.text = "Grup adı yazın...";
        }

        // The search result is cleared on start so join stays hidden until a search succeeds.
        foundGroupId = "";
        foundGroupName = "";

        if (joinButtonObject != null)
            joinButtonObject.SetActive(false);

        if (resultText != null)
            resultText.text = "";
    }
    public void SearchGroup()
    {
        string groupName =
            groupNameInput.text.Trim();

        if (string.IsNullOrWhiteSpace(groupName))
        {
            resultText.text = "Grup adı giriniz.";
            return;
        }

        // A search without a GroupApi instance reports an error, since the coroutine call would
        // need that instance.
        if (GroupApi.Instance == null)
        {
            resultText.text =
                "GroupApi bulunamadı.";

            return;
        }

        StartCoroutine(
            GroupApi.Instance.SearchGroup(
                groupName,
                (success, message, group) =>
                {
                    if (!success)
                    {
                        // A failed search clears the previous result so an old group cannot still
                        // be joined.
                        foundGroupId = "";
                        foundGroupName = "";

                        if (joinButtonObject != null)
                            joinButtonObject
                                .SetActive(false);

                        resultText.text =
                            message;

                        return;
                    }

                    // The id and name are stored so JoinFoundGroup can use them without a new
                    // search.
                    foundGroupId =
                        group.groupId;

                    foundGroupName =
                        group.groupName;

                    resultText.text =
                        group.groupName +
                        "\nKurucu: " +
                        group.ownerDisplayName;

                    if (joinButtonObject != null)
                        joinButtonObject
                            .SetActive(true);
                }
            )
        );
    }

    public void JoinFoundGroup()
    {
            if (GuestAccount.RequireRegisteredAccount("FindFriends"))
                return;

        // Join requires a successful search first, since foundGroupId stays empty until then.
        if (string.IsNullOrWhiteSpace(foundGroupId))
        {
            resultText.text =
                "Önce grup arayın.";

            return;
        }

        string playerId =
            PlayerPrefs.GetString(
                "PlayerId",
                ""
            );

        Guid groupGuid;

        // Both ids must parse as Guids before the request is sent, and each failure shows its own
        // message.
        if (!Guid.TryParse(
                foundGroupId,
                out groupGuid))
        {
            resultText.text =
                "Grup bilgisi hatalı.";

            return;
        }

        Guid playerGuid;

        if (!Guid.TryParse(
                playerId,
                out playerGuid))
        {
            resultText.text =
                "Oyuncu bulunamadı.";

            return;
        }

        StartCoroutine(
            GroupApi.Instance.JoinGroup(
                groupGuid,
                playerGuid,
                (success, message, group) =>
                {
                    if (!success)
                    {
                        resultText.text =
                            message;

                        return;
                    }

                    // Success means a request is pending admin approval, not membership, so the
                    // join button is hidden to avoid resending.
                    resultText.text =
                        "Katılma isteği gönderildi. Admin onayı bekleniyor.";

                    if (joinButtonObject != null)
                        joinButtonObject
                            .SetActive(false);
                }
            )
        );
    }

    public void Back()
    {
        SceneManager.LoadScene(GroupNavigationContext.IsManagement ? "MyGroups" : SelectedGameContext.MyGroupsScene);
    }
}
