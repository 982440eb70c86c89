/*
 * Supplies the game's UI strings in two languages. The static Language field is read on every
 * access, so a change takes effect the next time any text is fetched. English text is returned
 * only when Language equals GameLanguage.English, and every other value gives the Turkish string.
 * Fixed labels are expression-bodied properties, while Dice, Turn and FirstRollRight build their
 * text from the values passed in.
 */
using UnityEngine;

public static class GameTexts
{
    /// <summary>
    /// Until assigned, this holds GameLanguage's default value, and the texts are English only if
    /// that value is English.
    /// </summary>
    public static GameLanguage Language;

    public static string Start => Language == GameLanguage.English ? "Start" : "Başla";
    public static string Confirm => Language == GameLanguage.English ? "Confirm" : "Onayla";
    public static string Undo => Language == GameLanguage.English ? "Undo" : "Geri Al";
    public static string GiveUp => Language == GameLanguage.English ? "Give Up" : "Pes Et";
    public static string NewHand => Language == GameLanguage.English ? "New Hand" : "Yeni El";
    public static string Cancel => Language == GameLanguage.English ? "Cancel" : "Vazgeç";

    public static string MoveFinished => Language == GameLanguage.English ? "Move finished" : "Hamle bitti";
    public static string ConfirmOrUndo => Language == GameLanguage.English ? "Confirm or Undo" : "Onayla veya Geri Al";
    public static string NoMove => Language == GameLanguage.English ? "No move" : "Hamle yok";

    /// <summary>
    /// Hand wins and match wins have separate messages, all in capitals. The Turkish forms use the
    /// dotted capital İ.
    /// </summary>
    public static string WhiteWonHand => Language == GameLanguage.English ? "WHITE WON THE HAND!" : "BEYAZ ELİ KAZANDI!";
    public static string BlackWonHand => Language == GameLanguage.English ? "BLACK WON THE HAND!" : "SİYAH ELİ KAZANDI!";
    public static string WhiteWonMatch => Language == GameLanguage.English ? "WHITE WON THE MATCH!" : "BEYAZ MAÇI KAZANDI!";
    public static string BlackWonMatch => Language == GameLanguage.English ? "BLACK WON THE MATCH!" : "SİYAH MAÇI KAZANDI!";

    public static string NewGameQuestion => Language == GameLanguage.English ? "New Game?" : "Yeni Oyun?";
    public static string NewHandQuestion => Language == GameLanguage.English ? "New Hand?" : "Yeni El?";
    public static string Yes => Language == GameLanguage.English ? "Yes" : "Evet";
    public static string No => Language == GameLanguage.English ? "No" : "Hayır";

    public static string GiveUpTitle => Language == GameLanguage.English ? "Give Up" : "Pes Et";
    public static string GiveUpAccepted => Language == GameLanguage.English ? "Player resigned." : "Oyuncu pes etti.";
    public static string NewMatchQuestion =>Language == GameLanguage.English ? "New Match?" : "Yeni Maç?";
    public static string GiveUpQuestion => Language == GameLanguage.English
        ? "How many points do you want to give?"
        : "Rakibine kaç sayı vermek istiyorsun?";
    public static string GiveOnePoint => Language == GameLanguage.English ? "Give 1 Point" : "1 Sayı Ver";
    public static string GiveTwoPoints => Language == GameLanguage.English ? "Give 2 Points" : "2 Sayı Ver";

    /// <summary>
    /// Neither value is checked. For example, Dice(3, 5) gives "Dice: 3 - 5" in English and "Zar: 3
    /// - 5" otherwise.
    /// </summary>
    public static string Dice(int die1, int die2)
    {
        return Language == GameLanguage.English ? $"Dice: {die1} - {die2}" : $"Zar: {die1} - {die2}";
    }

    public static string Turn(CheckerColor color)
    {
        // Every color other than White is named Black, including any unexpected enum value.
        string value = color == CheckerColor.White
            ? (Language == GameLanguage.English ? "White" : "Beyaz")
            : (Language == GameLanguage.English ? "Black" : "Siyah");

        return Language == GameLanguage.English ? $"Turn: {value}" : $"Sıra: {value}";
    }

    public static string FirstRollRight(CheckerColor color)
    {
        // Colors are named the same way as in Turn. For example, White in English gives "First
        // roll: White".
        string value = color == CheckerColor.White
            ? (Language == GameLanguage.English ? "White" : "Beyaz")
            : (Language == GameLanguage.English ? "Black" : "Siyah");

        return Language == GameLanguage.English
            ? $"First roll: {value}"
            : $"İlk zar hakkı: {value}";
    }
}
