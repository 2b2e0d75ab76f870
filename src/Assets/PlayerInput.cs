/*
 * Polls a fixed set of keys once per frame into InputButton objects, which other scripts read
 * through the single PlayerInput instance. While isEnable is false, every button reports no input.
 */
using UnityEngine;

public class PlayerInput : MonoBehaviour
{
    public static PlayerInput instance;
    public static bool isEnable= true;
    public InputButton tab = new InputButton(KeyCode.Tab);
    public InputButton enter = new InputButton(KeyCode.Return);
    public InputButton enter1 = new InputButton(KeyCode.KeypadEnter);
    
    private void Awake()
    {

        // A second instance throws an exception and does not replace the first.
        if (instance != null)
        {
            throw new System.Exception("PlayerInput类有多个实例");
        }
        instance = this;
    }
    void Update()
    {
        BtnStatusUpdate();
    }
    private void BtnStatusUpdate()
    {
        tab.Get();
        enter.Get();
        enter1.Get();

    }
}
public class InputButton
{
    public KeyCode key;
    public bool Down;//当前帧按下
    public bool Up;//上一帧按下，本帧抬起
    public bool Hold;//持续按下不算当前帧
    public InputButton(KeyCode key)
    {
        this.key = key;
    }
    public void Get()
    {
        // While input is disabled, all three flags are cleared, so a key held at that moment reads
        // as released.
        if(!PlayerInput.isEnable)
        {
            Up = Down = Hold =false;
            return;
        }
        Up = Input.GetKeyUp(key);
        Down = Input.GetKeyDown(key);
        // Input.GetKey is also true on the frame GetKeyDown fires, so Hold and Down are both set
        // on the press frame.
        Hold = Input.GetKey(key);
    }
}
