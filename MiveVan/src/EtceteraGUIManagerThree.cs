/*
 * Declares an empty MonoBehaviour; as a component it does nothing.
 */
using UnityEngine;

public class EtceteraGUIManagerThree : MonoBehaviour
{

}
