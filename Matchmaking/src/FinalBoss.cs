/*
 * Empty component; attaching it makes Unity also add Animation and AudioSource.
 */
using UnityEngine;

[RequireComponent(typeof(Animation))]
[RequireComponent(typeof(AudioSource))]
public class FinalBoss : MonoBehaviour
{
}
