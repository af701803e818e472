/*
 * The text-to-speech component that ChatManager holds; ChatManager calls none of its members.
 */
using UnityEngine;

public class TTSManager : MonoBehaviour
{
}
