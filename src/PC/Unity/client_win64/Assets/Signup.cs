/*
 * Signup form of the start scene. Every frame, Update recomputes isLegal from the three fields.
 * UpdateUI then shows alerts for each field and enables the signup button only when the form is
 * legal. ButtonCheck handles Tab, which cycles focus, and Enter, which submits. SignupSuccess
 * copies the account and password into the Signin form and returns to it, and SignupFailed shows
 * the alert form.
 */
using UnityEngine.SceneManagement;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LitJson;

public class Signup : MonoBehaviour
{
    public static Signup self;
    public TMP_InputField account;
    public TMP_InputField nickname;
    public TMP_InputField password;
    public TextMeshProUGUI alerta;
    public TextMeshProUGUI alertb;
    public TextMeshProUGUI alertc;
    public Button btn_signup;
    public TextMeshProUGUI backSignin;
    public GameObject signinForm;
    public GameObject alertform;

    /// <summary>
    /// -1 means no field is focused; 0, 1 and 2 are the account, nickname and password fields, in
    /// Tab order.
    /// </summary>
    public int selectidx;

    Regex regex;
    bool isLegal;

    // Start is called before the first frame update
    void Start()
    {
        selectidx = -1;
        self = this;
        btn_signup.interactable = false;

        alerta.gameObject.SetActive(false);
        alertb.gameObject.SetActive(false);
        alertc.gameObject.SetActive(false);

        // Allows ASCII letters, digits and the listed punctuation; the | marks inside the brackets
        // are literal characters. Only the account and password are checked against it, never the
        // nickname.
        regex = new Regex(@"^[`|~|!|@|#|$|%|^|&|*|(|)|_|\-|=|+|\||\\|/|,|.|?|'| "" |:|;|\{|\[|\]|\}|<|>|a-zA-Z0-9_]*$");
        
        Client.es.SetSelectedGameObject(account.gameObject);
    }

    // Update is called once per frame
    void Update()
    {
        isLegal = true;
        
        // The product is zero exactly when some field is empty. For example, lengths 5, 0 and 3
        // give 0.
        if(account.text.Length * password.text.Length * nickname.text.Length == 0)
        {
            isLegal = false;
        }else if(account.text.Length > 20 || password.text.Length < 8 || password.text.Length > 20 || nickname.text.Length > 15)
        {
            isLegal = false;
        }else if(!regex.IsMatch(password.text) || !regex.IsMatch(account.text))
        {
            isLegal = false;
        }

        UpdateUI();
        ButtonCheck();
    }

    void ButtonCheck()
    {
        if(SceneManager.GetActiveScene().buildIndex != 0) return;

        if(PlayerInput.instance.tab.Down)
        {
            // With selectidx at -1, Tab does nothing because no case matches.
            switch(selectidx)
            {
                case 0:
                    selectidx = 1;
                    Client.es.SetSelectedGameObject(nickname.gameObject);
                    break;
                case 1:
                    selectidx = 2;
                    Client.es.SetSelectedGameObject(password.gameObject);
                    break;
                case 2:
                    selectidx = 0;
                    Client.es.SetSelectedGameObject(account.gameObject);
                    break;
               
            }
        }
        if(PlayerInput.instance.enter.Down || PlayerInput.instance.enter1.Down)
        {
            OnSignupPress();
        }
    }

    void UpdateUI()
    {
        // Alerts are cleared every frame and shown again as needed, so they always follow the
        // current text.
        alerta.gameObject.SetActive(false);
        alertb.gameObject.SetActive(false);
        alertc.gameObject.SetActive(false);

        // An empty password shows the too-short alert. An empty account passes the regex and shows
        // nothing, and an empty nickname shows no alert, but the button stays disabled.
        if(!isLegal)
        {
            btn_signup.interactable = false;
            if(account.text.Length > 20)
            {
                alerta.text = "账号不能超过20个字符";
                alerta.gameObject.SetActive(true);
            }else if(!regex.IsMatch(account.text))
            {
                alerta.text = "账号含有非法字符";
                alerta.gameObject.SetActive(true);
            }

            if(nickname.text.Length > 15)
            {
                alertb.text = "昵称过长！";
                alertb.gameObject.SetActive(true);
            }

            if(password.text.Length > 20)
            {
                alertc.text = "密码过长";
                alertc.gameObject.SetActive(true);
                return;
            }else if(password.text.Length < 8)
            {
                alertc.text = "密码过短";
                alertc.gameObject.SetActive(true);
                return;
            }else if(!regex.IsMatch(password.text))
            {
                alertc.text = "密码含有非法字符";
                alertc.gameObject.SetActive(true);
                return;
            }
        }else
        {
            btn_signup.interactable = true;
        }
    }

    public void OnBackClick()
    {
        signinForm.SetActive(true);
        gameObject.SetActive(false);
    }

    public void OnSignupPress()
    {
        // Enter goes through here as well, so it submits only when the button is enabled.
        if(!btn_signup.interactable) return;

        JsonData json = new JsonData();
        json["act"] = (int)Const.Act.ACT_SIGNUP;
        json["account"] = account.text;
        json["name"] = nickname.text;
        json["password"] = password.text;
        Client.WriteMessage(json.ToJson());
        btn_signup.interactable = false;
        
        Invoke("EnableBtn",3.5f);
    }

    void EnableBtn()
    {
        btn_signup.interactable = true;
    }

    public void SignupFailed()
    {
        alertform.SetActive(true);
    }
    
    public void SignupSuccess()
    {
        // Signin.self must already exist, because its fields are filled before the form switches
        // back.
        Signin.self.account.text = account.text;
        Signin.self.password.text = password.text;
        OnBackClick();
    }

    public void OnAccountSelect()
    {
        // These select and deselect handlers keep selectidx in step with the focused field for Tab
        // cycling.
        selectidx = 0;
    }

    public void OnAccountDesSelect()
    {
        selectidx = -1;
    }

    public void OnNicknameSelect()
    {
        selectidx = 1;
    }

    public void OnNicknameDesSelect()
    {
        selectidx = -1;
    }

    public void OnPasswordSelect()
    {
        selectidx = 2;
    }

    public void OnPasswordDesSelect()
    {
        selectidx = -1;
    }
}
