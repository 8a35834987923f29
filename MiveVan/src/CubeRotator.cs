using UnityEngine;

/* This class is used in the head scene to have something to see on the head, the cube will rotate when the user clicks "toggle" on the head GUI.
 * attach as "Component > Scripts > CubeRotator" to an object to give it this behaviour.
 */
public class CubeRotator : MonoBehaviour {

	/* A reference to the cube's transform for doing rotations in the update loop */
	Transform cube;

	/* How fast the cube should rotate */
	public float speed = 15;

	/* A flag to controle if the cube should be rotating or not */
	private bool shouldRotate = true;

	void Start () {
		// This is the object's own transform, so whatever object the script is attached to is what
		// spins.
		cube = GetComponent<Transform>();
	}
	
	void Update () {
		// Scaling by deltaTime makes speed degrees per second about the local z axis. With speed
		// 15, a quarter turn takes 6 seconds at any frame rate.
		if (shouldRotate)
			cube.Rotate(Vector3.forward, Time.deltaTime * speed);
	}

	/* This is called from the head GUI to either start or stop the rotation of the cube */
	public void togglePauseRotation() {
		Debug.Log("toggle pause");
		// Each call flips the flag, so two calls leave it as it was. Rotation starts on.
		shouldRotate = !shouldRotate;
	}
}
