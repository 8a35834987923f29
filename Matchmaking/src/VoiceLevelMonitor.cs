/*
 * Shows an indicator object half a unit above a player's eyes and scales it with the current voice
 * level. The level is normalised between the lowest non-zero and highest levels seen so far. Setup
 * runs from Start, Activate, network instantiation and every Update until a VoiceSource is found.
 * Deactivate and OnStop destroy the indicator and clear the flag, so a later Update builds a new
 * one.
 */
using UnityEngine;

[System.Serializable]
public class VoiceLevelMonitor : MonoBehaviour {

    public GameObject indicatorIcon;
    private GameObject indicator;

    VoiceSource voiceSource;
    AgentHuman player;
    public string originTag;
    Vector3 screenPosition;
    Vector3 baseSize;
    bool initialized = false;
    /// <summary>
    /// The running bounds start at 1 and 500 and only widen toward observed levels; a zero level
    /// never lowers the minimum.
    /// </summary>
    int maxDetectedLevel = 1;
    int minDetectedLevel = 500;

	void Activate ()
	{
       init();
	}

	// Use this for initialization
	void Start ()
    {
       init();
	}

	void uLink_OnNetworkInstantiate (uLink.NetworkMessageInfo info)
    {
       init();
    }

        
    private void init()
    {
        if (!initialized)
        {
            player       = GetComponent<AgentHuman>();
            voiceSource  = GetComponent<VoiceSource>();

            if (voiceSource != null)
            {
                indicator = Instantiate(indicatorIcon) as GameObject;
                baseSize = new Vector3(0.5f, 0.5f, 0.5f);

               
                                
                initialized = true;
          
            }
        }
        
    }



    // Update is called once per frame
    void Update () 
    {
        if (!initialized)
        {
            init();
        }
        else
        {
            if(player == null)
                init();

            if(player == null)
                player = GetComponent<AgentHuman>();
            
            if (voiceSource == null)
                voiceSource  = GetComponent<VoiceSource>();

            

            Vector3 newPosition = player.EyePosition;
            newPosition.y += 0.5f;
            indicator.transform.position = newPosition;
    
    
            if (voiceSource.SoundLevel > maxDetectedLevel)
            {
                maxDetectedLevel = voiceSource.SoundLevel;
            }
            if (voiceSource.SoundLevel != 0 && voiceSource.SoundLevel < minDetectedLevel)
            {
                
                minDetectedLevel = voiceSource.SoundLevel;
            }
                
                 
           
            float currentValue = 0;
            if (voiceSource.SoundLevel > 0)
            {
                if (maxDetectedLevel != minDetectedLevel)
                {

                    // Example: with levels 100 and 300 already seen, a level of 200 gives (200 -
                    // 100) / (300 - 100) = 0.5, so the scale becomes 0.25 on each axis.
                    currentValue = (float)(voiceSource.SoundLevel - minDetectedLevel) / (maxDetectedLevel - minDetectedLevel);
                }
                else
                {
                    // When only one distinct non-zero level has been seen there is no range, so a
                    // middle value is used.
                    currentValue = 0.5f;
                }
           }

           // Silence leaves currentValue at 0, which shrinks the indicator to nothing.
           indicator.transform.localScale = baseSize * currentValue;
 
        }

    }



    void Deactivate()
    {
        
        Destroy(indicator);
        this.initialized = false;
    }

    void OnDestroy()
    {
        Destroy(indicator);
        this.initialized = false;
    }

    void OnStop()
    {
        Destroy(indicator);
        this.initialized = false;
    }

}
