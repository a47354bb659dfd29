/*
 * Pressing M writes the current AGX simulation to a fixed file path.
 */
using UnityEngine;
using AGXUnity;

public class SceneAGX : ScriptComponent {

	void Update() {
		if (Input.GetKeyDown(KeyCode.M)) {
			string path = @"C:\Simulators\scene.agx";
			GetSimulation().write(path);
		}
	}
}
