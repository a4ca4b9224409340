// Stand-in for the game's own Client.dll: its Driver says that the game has started and quits the player.
using UnityEngine;

public class Driver : MonoBehaviour
{
	void Start()
	{
		Debug.Log("Driver: the game has started");
		Application.Quit();
	}
}
