// Stand-in for the game's PlayerController (assembly_valheim): on the local player, each fixed frame it hands the
// keys (W/A/S/D to walk, Space to jump, left/right mouse to attack/block) to Player.SetControls, as the game does.
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    private Player m_character;
    private void Awake() => m_character = GetComponent<Player>();
    private void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        bool take = m_character.TakeInput();
        Vector3 move = !take ? Vector3.zero : new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
            (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
        bool attack = take && Input.GetMouseButtonDown(0), block = take && Input.GetMouseButton(1);
        m_character.SetControls(move, attack, take && Input.GetMouseButton(0), false, false, block, block, take && Input.GetKeyDown(KeyCode.Space), false, false, false);
    }
}

