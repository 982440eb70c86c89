using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>The account scenes: sign-up (the first scene), game selection and settings.</summary>
    public static partial class SceneTable
    {
        /// <summary>
        /// Runs when the scene table is built; each key is the scene name its builder answers to.
        /// </summary>
        static partial void RegisterAccounts(Dictionary<string, Action> scenes)
        {
            scenes["SignUp"] = BuildSignUp;
            scenes["GameSelection"] = BuildGameSelection;
            scenes["Settings"] = BuildSettings;
        }

        /// <summary>
        /// SignUp is the first scene and holds the placed copy of ServerConnection that its start hook
        /// allows for: after switching or deleting an account the connection is destroyed and SignUp
        /// loads again, and this copy connects the new session (while a connection lives, the copy
        /// destroys itself in Awake).
        /// </summary>
        static void BuildSignUp()
        {
            var connection = SceneKit.Obj("ServerConnection");
            // Kept inactive so ServerConnection's Awake runs only once statusText is bound, at the
            // SetActive(true) below.
            connection.SetActive(false);
            var server = connection.AddComponent<ServerConnection>();
            SceneKit.Bind(server, "statusText", SceneKit.Text("StatusText", connection.transform));
            connection.SetActive(true);

            // Created at the scene root (no parent), beside the canvas rather than under it.
            SceneKit.Obj("PlayerApi", null, typeof(PlayerApi));

            var canvas = SceneKit.Canvas();
            var panel = SceneKit.Panel("Panel", canvas.transform);
            // Inactive while its children are added, so SignUpResponsiveLayout wakes with the
            // inputs and button already in place.
            panel.gameObject.SetActive(false);
            panel.gameObject.AddComponent<SignUpResponsiveLayout>();
            SceneKit.Text("eMailText", panel, "E-posta:");
            var email = SceneKit.Input("EmailInput", panel);
            SceneKit.Text("NameText", panel, "Oyuncu adı:");
            var name = SceneKit.Input("DisplaynameInput", panel);
            // Replaces the input's placeholder with a new text under the input itself.
            name.placeholder = SceneKit.Text("Placeholder", name.transform, "Oyuncu adı");
            var signUpButton = SceneKit.Button("SignUpButton", panel, "KAYIT OL");

            var controllerObject = SceneKit.Obj("SignUpController", canvas.transform);
            // SignUpController stays asleep until both inputs are bound and the button is wired.
            controllerObject.SetActive(false);
            var signUp = controllerObject.AddComponent<SignUpController>();
            SceneKit.Bind(signUp, "emailInput", email);
            SceneKit.Bind(signUp, "displayNameInput", name);
            SceneKit.Wire(signUpButton, signUp, nameof(SignUpController.SignUp));
            // The panel wakes before the controller, so the layout has run when SignUpController's
            // Awake does.
            panel.gameObject.SetActive(true);
            controllerObject.SetActive(true);
        }

        static void BuildGameSelection()
        {
            var canvas = SceneKit.Canvas();
            var content = SceneKit.Panel("GameSelection", canvas.transform);
            // GameSelectionController sits on the content itself, so hiding the content keeps it
            // from waking until the three buttons are wired.
            content.gameObject.SetActive(false);
            var selection = content.gameObject.AddComponent<GameSelectionController>();
            SceneKit.Text("Title", content, "OYUN SEÇ");
            SceneKit.Text("Subtitle", content);
            SceneKit.Wire(SceneKit.Button("BackgammonButton", content, "TAVLA"), selection, nameof(GameSelectionController.SelectBackgammon));
            SceneKit.Wire(SceneKit.Button("KingButton", content, "KING"), selection, nameof(GameSelectionController.SelectKing));
            SceneKit.Wire(SceneKit.Button("SettingsButton", content, "AYARLAR"), selection, nameof(GameSelectionController.OpenSettings));
            content.gameObject.SetActive(true);
        }

        static void BuildSettings()
        {
            var canvas = SceneKit.Canvas();
            var panel = SceneKit.Panel("SettingsPanel", canvas.transform);
            SceneKit.Text("MusicLabel", panel, "MÜZİK");
            SceneKit.Obj("MusicSlider", panel, typeof(RectTransform), typeof(Slider));
            SceneKit.Text("EffectsLabel", panel, "EFEKTLER");
            SceneKit.Obj("EffectsSlider", panel, typeof(RectTransform), typeof(Slider));
            SceneKit.Text("NotificationsLabel", panel, "BİLDİRİMLER");
            SceneKit.Obj("NotificationsToggle", panel, typeof(RectTransform), typeof(Toggle));
            SceneKit.Text("LanguageLabel", panel, "DİL");
            SceneKit.Text("LanguageValue", panel);
            // SettingsController binds these buttons itself.
            SceneKit.Button("LanguageButton", panel, "DEĞİŞTİR");
            SceneKit.Button("PrivacyButton", panel, "GİZLİLİK");
            SceneKit.Button("SupportButton", panel, "DESTEK");
            SceneKit.Button("DeleteAccountButton", panel, "HESABI SİL");
            SceneKit.Button("BackButton", panel, "GERİ");
            // Added last, on an active object, so SettingsController wakes with every slider,
            // toggle and button already present.
            SceneKit.Obj("SettingsController", canvas.transform, typeof(SettingsController));
        }
    }
}
