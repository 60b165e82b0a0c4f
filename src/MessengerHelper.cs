/*
 * Kept alive across scene loads, this object calls Messenger.Cleanup after each single-mode load;
 * additive loads leave Messenger untouched.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class MessengerHelper : MonoBehaviour
{
    bool isInit;
    void Awake()
    {            
        DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Single)
        {
            Messenger.Cleanup();
        }
    }      
}
