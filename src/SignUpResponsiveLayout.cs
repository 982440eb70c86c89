using UnityEngine;
using TMPro;

// Keeps the password-account form clear of iOS/Android safe areas and software
// keyboards. Each row is placed from its left-center anchor and scaled.
[ExecuteAlways]
public sealed class SignUpResponsiveLayout : MonoBehaviour
{
    RectTransform nameLabel,nameInput,emailLabel,emailInput,signUpButton;
    RectTransform codeLabel,codeInput,secondaryButton;
    // Widens the secondary action relative to the primary button.
    float secondaryButtonWidthMultiplier=1f;
    Rect lastSafeArea; Vector2Int lastScreenSize; int lastKeyboardHeight;
    static bool keyboardHeightWarningLogged;
    void OnEnable(){CacheReferences();Apply();}
    /// <summary>
    /// Relayout happens only when safe area, screen size or keyboard height changes, not every
    /// frame.
    /// </summary>
    void LateUpdate(){int keyboardHeight=GetKeyboardHeight();if(lastSafeArea!=Screen.safeArea||lastScreenSize.x!=Screen.width||lastScreenSize.y!=Screen.height||lastKeyboardHeight!=keyboardHeight)Apply();}
    void CacheReferences()
    {
        nameLabel=FindRect("NameText");nameInput=FindRect("DisplaynameInput");
        emailLabel=FindRect("eMailText");emailInput=FindRect("EmailInput");
        signUpButton=FindRect("SignUpButton");codeLabel=FindRect("VerificationCodeText");
        codeInput=FindRect("VerificationCodeInput");secondaryButton=FindRect("AccountSecondaryButton");
    }
    /// <summary>
    /// transform.Find looks only among direct children by path.
    /// </summary>
    RectTransform FindRect(string objectName){Transform found=transform.Find(objectName);return found!=null?found as RectTransform:null;}
    void Apply()
    {
        if(nameLabel==null)CacheReferences();
        // Zero dimensions would divide by zero in the normalised maths below.
        if(Screen.width<=0||Screen.height<=0)return;
        Rect safe=Screen.safeArea;lastSafeArea=safe;
        lastScreenSize=new Vector2Int(Screen.width,Screen.height);
        lastKeyboardHeight=GetKeyboardHeight();

        // Safe area converted to 0..1 anchor space, e.g. xMin 88 on a 2400-wide screen gives
        // 0.0367.
        float left=safe.xMin/Screen.width,right=safe.xMax/Screen.width;
        float bottom=safe.yMin/Screen.height,top=safe.yMax/Screen.height;
        // Horizontal anchor for the inputs, relative to the safe area.
        float x=Mathf.Lerp(left,right,0.165f);
        // Row spacing grows from 0.105 to 0.145 of the height as the screen approaches 1080 px
        // tall.
        float gap=Mathf.Lerp(0.105f,0.145f,Mathf.Clamp01(Screen.height/1080f));
        float firstY=Mathf.Lerp(bottom,top,0.76f);
        // Top of the software keyboard when it is visible, otherwise the bottom
        // safe edge.
        float keyboardNormalized=lastKeyboardHeight>0?Mathf.Clamp01((float)lastKeyboardHeight/Screen.height):bottom;
        // Shift for however many rows are visible so the lowest visible row
        // stays above the keyboard's top edge.
        int visibleRows=CountVisibleRows(emailInput,nameInput,codeInput);
        float centeredY=firstY-gap*Mathf.Max(0,visibleRows-1);
        // Adds 0.10 of clearance above the keyboard: with keyboard top 0.5 and the lowest row at
        // 0.55, the form moves up 0.05.
        float keyboardShift=lastKeyboardHeight>0?Mathf.Max(0f,keyboardNormalized+0.10f-centeredY):0f;
        // Never higher than 0.07 below the top safe edge, so a tall keyboard can still cover the
        // lowest rows.
        float y=Mathf.Min(top-0.07f,firstY+keyboardShift);
        // Scale follows the smaller axis ratio against 1920x1080, times 1.15, kept in 0.82..1.
        float scale=Mathf.Clamp(Mathf.Min(Screen.width/1920f,Screen.height/1080f)*1.15f,0.82f,1f);

        // Rows are stacked downward in this order; y ends one gap below the last visible row.
        PlaceRow(emailLabel,emailInput,x,ref y,gap,scale);
        PlaceRow(nameLabel,nameInput,x,ref y,gap,scale);
        PlaceRow(codeLabel,codeInput,x,ref y,gap,scale);

        // While a software keyboard is visible the buttons follow the form
        // above it; otherwise they stay above the lower safe area.
        float buttonY=Mathf.Max(keyboardShift>0? keyboardNormalized+0.07f:bottom+0.13f,y-0.015f);
        MatchButtonSize(signUpButton,secondaryButton,secondaryButtonWidthMultiplier);
        float buttonScale=scale*0.72f;
        float secondaryX=x+(right-left)*0.29f;
        Place(signUpButton,x,buttonY,buttonScale);
        Place(secondaryButton,secondaryX,buttonY,buttonScale);
    }
    public void ApplyNow(){CacheReferences();Apply();}
    public void SetSecondaryButtonWidthMultiplier(float multiplier){secondaryButtonWidthMultiplier=Mathf.Max(1f,multiplier);}
    static void PlaceRow(RectTransform label,RectTransform input,float x,ref float y,float gap,float scale)
    {
        // Hidden rows take no space, letting later rows move up.
        if(input==null||!input.gameObject.activeInHierarchy)return;
        PlaceLabel(label,x,y,scale);Place(input,x,y,scale);y-=gap;
    }
    // Keep the visual design (secondary smaller) but give it a touch target
    // comparable with the primary control on mobile.
    static void MatchButtonSize(RectTransform source,RectTransform target,float widthMultiplier)
    {
        if(source==null||target==null)return;
        target.sizeDelta=new Vector2(source.sizeDelta.x*widthMultiplier,source.sizeDelta.y);
    }
    static int GetKeyboardHeight()
    {
        // Height is 0 whenever the keyboard is hidden, which every caller treats as no keyboard.
        if(!TouchScreenKeyboard.visible)return 0;
        return Mathf.RoundToInt(TouchScreenKeyboard.area.height);
    }
    static int CountVisibleRows(params RectTransform[] inputs){int count=0;foreach(var input in inputs)if(input!=null&&input.gameObject.activeInHierarchy)count++;return count;}
    static void Place(RectTransform rect,float anchorX,float anchorY,float scale)
    {
        if(rect==null)return;
        rect.anchorMin=rect.anchorMax=new Vector2(anchorX,anchorY);
        // Left-centre pivot makes the anchor x the left edge of each input and button.
        rect.pivot=new Vector2(0f,.5f);rect.anchoredPosition=Vector2.zero;
        rect.localScale=new Vector3(scale,scale,1f);
    }
    static void PlaceLabel(RectTransform rect,float anchorX,float anchorY,float scale)
    {
        if(rect==null)return;
        rect.anchorMin=rect.anchorMax=new Vector2(anchorX,anchorY);
        rect.pivot=new Vector2(1f,.5f);rect.anchoredPosition=new Vector2(-24f,0f);
        rect.localScale=new Vector3(scale,scale,1f);
        var label=rect.GetComponent<TMP_Text>();
        // Labels sit to the left of their input, right-aligned against it.
        if(label!=null)label.alignment=TextAlignmentOptions.MidlineRight;
    }
}
