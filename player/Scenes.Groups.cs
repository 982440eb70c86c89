using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>The group scenes: my groups (Tavla, and King/Okey), create, find, and the Tavla group lobby.</summary>
    public static partial class SceneTable
    {
        static partial void RegisterGroups(Dictionary<string, Action> scenes)
        {
            scenes["MyGroups"] = BuildMyGroups;
            // Tavla and King/Okey share one builder, so both scenes get the same layout.
            scenes["KingMyGroups"] = BuildMyGroups;
            scenes["CreateGroup"] = BuildCreateGroup;
            scenes["FindFriends"] = BuildFindFriends;
            scenes["GroupLobby"] = BuildGroupLobby;
        }

        static void BuildMyGroups()
        {
            var canvas = SceneKit.Canvas();
            // Each group scene creates its own GroupApi at the root.
            SceneKit.Obj("GroupApi", null, typeof(GroupApi));
            var safeArea = SceneKit.Panel("SafeArea", canvas.transform);
            // Hidden so MyGroupsResponsiveLayout wakes only after the title, status, list and back
            // button exist.
            safeArea.gameObject.SetActive(false);
            safeArea.gameObject.AddComponent<MyGroupsResponsiveLayout>();
            SceneKit.Text("TitleText", safeArea, "GRUPLARIM");
            SceneKit.Text("StatusText", safeArea);
            var scroll = SceneKit.Panel("GroupsScrollView", safeArea);
            var content = SceneKit.Panel("Content", SceneKit.Panel("Viewport", scroll));

            var groups = SceneKit.Obj("MyGroupsController", canvas.transform).AddComponent<MyGroupsController>();
            SceneKit.Wire(SceneKit.Button("BackButton", safeArea, "GERİ"), groups, nameof(MyGroupsController.BackToMainMenu));
            SceneKit.Bind(groups, "contentParent", content.transform);
            // The build lambda runs only the first time; later loads get the cached row and skip
            // it.
            SceneKit.Bind(groups, "groupRowPrefab", GroupPrefab("GroupRow", row =>
            {
                row.AddComponent<Image>();
                // The row's own Image becomes the button's target graphic.
                row.AddComponent<Button>().targetGraphic = row.GetComponent<Image>();
                SceneKit.Text("GroupNameText", row.transform);
                SceneKit.Text("MemberCountText", row.transform);
                // The badge text sits inside its own panel, so the badge can be shown or hidden as
                // one object.
                SceneKit.Text("ChallengeBadgeText", SceneKit.Panel("ChallengeBadge", row.transform));
            }));
            safeArea.gameObject.SetActive(true);
        }

        static void BuildCreateGroup()
        {
            var canvas = SceneKit.Canvas();
            SceneKit.Obj("GroupApi", null, typeof(GroupApi));
            var panel = SceneKit.Panel("Panel", canvas.transform);
            // Inactive so the layout and CreateGroupController wake only after the input and text
            // are bound.
            panel.gameObject.SetActive(false);
            panel.gameObject.AddComponent<CreateGroupResponsiveLayout>();
            var create = panel.gameObject.AddComponent<CreateGroupController>();
            SceneKit.Wire(SceneKit.Button("BackButton", panel, "ANA MENÜ"), create, nameof(CreateGroupController.Back));
            SceneKit.Bind(create, "messageText", SceneKit.Text("MessageText", panel, "ODA ADINI YAZIN"));
            SceneKit.Bind(create, "groupNameInput", SceneKit.Input("CreateGroupInputField", panel));
            SceneKit.Wire(SceneKit.Button("CreateGroupButton", panel, "ODA OLUŞTUR"), create, nameof(CreateGroupController.CreateGroup));
            panel.gameObject.SetActive(true);
        }

        static void BuildFindFriends()
        {
            var canvas = SceneKit.Canvas();
            SceneKit.Obj("GroupApi", null, typeof(GroupApi));
            var panel = SceneKit.Panel("FindGroupPanel", canvas.transform);
            // FindGroupController wakes only after its input, result text and join button are
            // bound.
            panel.gameObject.SetActive(false);
            var find = panel.gameObject.AddComponent<FindGroupController>();
            SceneKit.Text("GroupNameLabel", panel, "ODA ADI:");
            SceneKit.Bind(find, "groupNameInput", SceneKit.Input("GroupNameInput", panel));
            SceneKit.Wire(SceneKit.Button("SearchButton", panel, "Ara..."), find, nameof(FindGroupController.SearchGroup));
            SceneKit.Bind(find, "resultText", SceneKit.Text("ResultText", panel));
            var join = SceneKit.Button("JoinButton", panel, "ODAYA KATIL");
            SceneKit.Wire(join, find, nameof(FindGroupController.JoinFoundGroup));
            SceneKit.Bind(find, "joinButtonObject", join.gameObject);
            SceneKit.Wire(SceneKit.Button("BackButton", panel, "ANA MENÜ"), find, nameof(FindGroupController.Back));
            panel.gameObject.SetActive(true);
        }

        static void BuildGroupLobby()
        {
            var canvas = SceneKit.Canvas();
            SceneKit.Obj("GroupApi", null, typeof(GroupApi));
            // The lobby needs all three APIs, each created at the scene root.
            SceneKit.Obj("MatchApi", null, typeof(MatchApi));
            SceneKit.Obj("ChallengeApi", null, typeof(ChallengeApi));
            var content = SceneKit.Panel("GroupLobby", canvas.transform);
            // GroupLobbyController sits on the content, so it sleeps until the lists, templates
            // and buttons are bound.
            content.gameObject.SetActive(false);
            var lobby = content.gameObject.AddComponent<GroupLobbyController>();
            SceneKit.Bind(lobby, "groupTitleText", SceneKit.Text("GroupTitleText", content));

            var challenges = SceneKit.Panel("ChallengesPanel", content);
            SceneKit.Bind(lobby, "activeChallengesText", SceneKit.Text("ActiveChallengesText", challenges));
            SceneKit.Bind(lobby, "challengesContent", SceneKit.Panel("ChallengesContent", challenges).transform);
            SceneKit.Bind(lobby, "challengeRowPrefab", GroupPrefab("ChallengeRow", row =>
            {
                row.AddComponent<Image>();
                // The bindings live inside the template, so each instance gets its own texts and
                // button.
                var rowUI = row.AddComponent<ChallengeRowUI>();
                SceneKit.Bind(rowUI, "playerNameText", SceneKit.Text("PlayerNameText", row.transform));
                SceneKit.Bind(rowUI, "expiresAtText", SceneKit.Text("ExpiresAtText", row.transform));
                var action = SceneKit.Button("ActionButton", row.transform);
                SceneKit.Bind(rowUI, "actionButton", action);
                SceneKit.Bind(rowUI, "actionButtonText", action.GetComponentInChildren<TMP_Text>(true));
            }));

            var matches = SceneKit.Panel("MatchesPanel", content);
            SceneKit.Bind(lobby, "activeMatchesText", SceneKit.Text("ActiveMatchesText", matches));
            SceneKit.Bind(lobby, "matchesContent", SceneKit.Panel("MatchesContent", matches).transform);
            SceneKit.Bind(lobby, "matchRowPrefab", GroupPrefab("MatchRow", row =>
            {
                row.AddComponent<Image>();
                SceneKit.Text("PlayersText", row.transform);
                SceneKit.Button("WatchButton", row.transform, "İzle");
            }));

            // The members panel, hidden by the lobby at start, opens from its button and loads the rows.
            var members = SceneKit.Panel("GroupMembersPanel", content);
            SceneKit.Bind(lobby, "groupMembersText", SceneKit.Text("GroupMembersText", members));
            SceneKit.Bind(lobby, "groupMembersContent", SceneKit.Panel("GroupMembersContent", members).transform);
            SceneKit.Bind(lobby, "groupMemberRowPrefab", GroupPrefab("GroupMemberRow", row =>
            {
                row.AddComponent<Image>();
                SceneKit.Text("PlayerNameText", row.transform);
                SceneKit.Button("ApproveButton", row.transform, "KABUL");
                SceneKit.Button("RejectButton", row.transform, "REDDET");
            }));
            // Closing the panel happens only here in the scene, not through the lobby controller.
            SceneKit.Button("CloseMembersButton", members, "KAPAT").onClick.AddListener(() => members.gameObject.SetActive(false));
            var openMembers = SceneKit.Button("MembersButton", content, "ÜYELER");
            // One click both shows the panel and, through the wire below, calls LoadGroupMembers.
            openMembers.onClick.AddListener(() => members.gameObject.SetActive(true));
            SceneKit.Wire(openMembers, lobby, nameof(GroupLobbyController.LoadGroupMembers));

            SceneKit.Wire(SceneKit.Button("ChallengeButton", content, "MEYDAN OKU"), lobby, nameof(GroupLobbyController.ChallengeGroup));
            SceneKit.Wire(SceneKit.Button("RefreshButton", content, "YENİLE"), lobby, nameof(GroupLobbyController.RefreshLobby));
            SceneKit.Wire(SceneKit.Button("SettingsButton", content, "AYARLAR"), lobby, nameof(GroupLobbyController.OpenSettings));
            SceneKit.Wire(SceneKit.Button("BackButton", content, "GERİ"), lobby, nameof(GroupLobbyController.BackToMyGroups));
            content.gameObject.SetActive(true);
        }

        /// <summary>
        /// Static, so it outlives scene loads. Row templates from every group scene share this one
        /// holder.
        /// </summary>
        static GameObject groupPrefabs;

        /// <summary>
        /// A row template kept like a prefab asset: outside every scene, under an inactive holder that
        /// survives loads; built once.
        /// </summary>
        static GameObject GroupPrefab(string name, Action<GameObject> build)
        {
            if (groupPrefabs == null)
            {
                groupPrefabs = new GameObject("GroupPrefabs");
                groupPrefabs.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(groupPrefabs);
            }
            var found = groupPrefabs.transform.Find(name);
            // The name is the key: a second caller with the same name gets the first template, and
            // its build is ignored.
            if (found != null) return found.gameObject;
            // Starts with only a RectTransform; build adds the rest.
            var row = SceneKit.Obj(name, groupPrefabs.transform, typeof(RectTransform));
            // Runs under the inactive holder, so components added here never wake on the template.
            build(row);
            return row;
        }
    }
}
