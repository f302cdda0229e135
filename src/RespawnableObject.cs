/*
 * Sends an object back to its Start pose when it drops below height 0.2, strays more than 2 units
 * from that pose, or TriggerRespawn is called. The coroutine freezes the Rigidbody, snaps the
 * position and rotation back, and grows the scale from 0.001 to the stored scale over 0.25
 * seconds. Physics resumes after that.
 */
using System.Collections;
using UnityEngine;
using Leap.Unity.Interaction;

public class RespawnableObject : MonoBehaviour
{
	private Vector3 _initialPosition;
	private Quaternion _initialRotation;
	private Vector3 _initialScale;

	private Coroutine _coroutine;

	private void Start()
	{
		_initialPosition = transform.position;
		_initialRotation = transform.rotation;
		_initialScale = transform.localScale;
	}

	void Update()
    {
		if (transform.position.y < 0.2f || Vector3.Distance(_initialPosition, transform.position) > 2f) // respawn au sol ou distance par rapport au spawn
		{
			TriggerRespawn();
		}
	}

	public void TriggerRespawn()
    {
		// Calls made while a respawn is running are ignored, so the scale animation is never
		// restarted midway.
		if (_coroutine == null)
        {
			_coroutine = StartCoroutine(Respawn());
        }
    }

	private IEnumerator Respawn()
	{
		Rigidbody rb = GetComponent<Rigidbody>();
		rb.isKinematic = true;
		rb.velocity = Vector3.zero;
		rb.angularVelocity = Vector3.zero;
		transform.position = _initialPosition;
		transform.rotation = _initialRotation;
		transform.localScale = Vector3.one * 0.001f;
		// anim
		float time = 0;
		float duration = 0.25f;
		while (time < duration)
		{
			time += Time.deltaTime;
			transform.localScale = Vector3.Lerp(Vector3.one * 0.001f, _initialScale, time / duration);
			yield return new WaitForEndOfFrame();
		}
		transform.localScale = _initialScale;
		rb.isKinematic = false;

		_coroutine = null;
	}
}
