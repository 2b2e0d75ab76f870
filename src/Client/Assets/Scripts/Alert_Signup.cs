/*
 * Starts hidden, and hides itself again when its button is pressed.
 */
using UnityEngine;
public class Alert_Signup : MonoBehaviour
{
    private void Start()
    {
        gameObject.SetActive(false);
    }
    public void OnbtnPress()
    {

        gameObject.SetActive(false);
    }
}
