/*
 * Keeps one persistent Unity object that receives EIGC session events. Unregistration is logged,
 * and a registration challenge is passed on to the client singleton; the other callbacks do
 * nothing.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
 
public class EigcSessionListenerImpl : MonoBehaviour, EigcSessionListener
{
    private static EigcSessionListenerImpl instance = null;
    /// <summary>
    /// Builds the singleton lazily. AddComponent runs Awake at once, which claims the empty slot.
    /// The new GameObject is then stored so that Start can keep it across scene loads.
    /// </summary>
    public static EigcSessionListenerImpl Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject go = new GameObject("EigcSessionListenerImpl");
                instance = go.AddComponent<EigcSessionListenerImpl> ();
                instance.go = go;
            }
            return instance;
        }
    }
    void Awake(){
 
            // Any further copy destroys its own GameObject and leaves the existing instance in
            // place.
            if(instance)
            {
                Destroy(gameObject);
                return;
            }
            instance=this;
 
    }
    void Start()
    {

            DontDestroyOnLoad(go);
              
    }
    void OnLevelWasLoaded(int level)
    {
        // After a scene load, any copy that is not the singleton removes itself immediately.
        if (Instance != null 
            && Instance != this )
        {
            DestroyImmediate(this.gameObject);
            return;
        }
    }
    void OnApplicationQuit(){
         Destroy(gameObject);
    }         
    private  GameObject go;



    #region EigcSessionListener implementation
    public void OnInitResponse(MiveVan.ResponseCode code)
    {
          
    }

    public void OnStatusChanged(MiveVan.StatusCode status)
    {
       
    }

    public void OnTerminated()
    {
        
    }

    public void OnRegistrationResponse(MiveVan.ResponseCode code)
    {
        
    }

    public void OnUnregistrationResponse(MiveVan.ResponseCode code)
    {
        EigcLog.Info("EigcSessionListenerImpl::OnUnregistrationResponse() - Code " + code);
    }

    public void OnRegistrationChallenge(String authorize, MiveVan.ResponseCode code)
    {
        EigcLog.Info("EigcSessionListenerImpl::OnRegistrationChallenge()");
        Client.Instance.OnRegistrationChallenge(authorize);
    }
    #endregion
}
