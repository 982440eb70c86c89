using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Screen for creating a group, only for registered accounts.
/// </summary>
public class CreateGroupController : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField groupNameInput;

    [SerializeField]
    private TMP_Text messageText;

    private void Start()
    {
        if (GuestAccount.RequireRegisteredAccount("CreateGroup"))
            return;

        // Labels shared with the room screens are renamed at run time, matched on trimmed text,
        // including inactive objects.
        foreach (TMP_Text text in FindObjectsOfType<TMP_Text>(true))
        {
            string normalized = text.text.Trim();

            if (normalized == "ANA MENU" ||
                normalized == "ANA MENÜ")
            {
                text.text = "GERİ";
            }
            else if (normalized == "ODA ADINI YAZIN")
            {
                text.text = "GRUP ADINI YAZIN";
            }
            else if (normalized == "ODA OLUŞTUR")
            {
                text.text = "GRUP OLUŞTUR";
            }
        }

        if (groupNameInput != null)
        {
            TMP_Text placeholder = groupNameInput.placeholder as TMP_Text;

            if (placeholder != null)
                placeholder.text = "Grup adı yazın...";
        }
    }
    public void CreateGroup()
    {
        if (GuestAccount.RequireRegisteredAccount("CreateGroup"))
            return;

        // groupNameInput is read without a null check here, so it must be assigned for this call.
        string groupName = groupNameInput.text.Trim();

        if (string.IsNullOrWhiteSpace(groupName))
        {
            messageText.text = "Grup adı giriniz.";
            return;
        }

        Guid playerId;

        if (!Guid.TryParse(
            PlayerPrefs.GetString("PlayerId", ""),
            out playerId))
        {
            messageText.text = "Oyuncu bulunamadı.";
            return;
        }

        StartCoroutine(
            GroupApi.Instance.CreateGroup(
                playerId,
                groupName,
                (success, message, group) =>
                {
                    if (!success)
                    {
                        messageText.text = message;
                        return;
                    }

                    // The new group is saved as the selected one before the scene changes, so the
                    // next scene can read it.
                    PlayerPrefs.SetString(
                        "SelectedGroupId",
                        group.id
                    );

                    PlayerPrefs.SetString(
                        "SelectedGroupName",
                        group.name
                    );

                    PlayerPrefs.Save();

                    // Management flow goes back to MyGroups, otherwise to the lobby of the
                    // selected game.
                    SceneManager.LoadScene(
                        GroupNavigationContext.IsManagement
                            ? "MyGroups"
                            : SelectedGameContext.GroupLobbyScene
                    );
                }
            )
        );
    }

    public void Back()
    {
        SceneManager.LoadScene(GroupNavigationContext.IsManagement ? "MyGroups" : SelectedGameContext.MyGroupsScene);
    }
}
