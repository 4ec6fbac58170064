// Stands in for the game's CharacterAnimEvent: the component beside a creature's Animator that plays
// its animations and lets the character know when a swing's animation is over. Here a swing's
// animation lasts one second at the Animator's own pace, so at speed 2 it is over in half a second,
// and the creature swings again only then.
using System;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    [NonSerialized] public Animator m_animator;
    [NonSerialized] public Character m_character;
    /// <summary>Animation seconds left of the swing playing now.</summary>
    [NonSerialized] public float m_swingLeft;

    public void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponentInParent<Character>();
    }

    /// <summary>Plays this frame: the swing's animation runs on at the Animator's speed.</summary>
    public void Update()
    {
        if (m_swingLeft > 0f) m_swingLeft -= Time.deltaTime * m_animator.speed;
    }

    public void StartSwing() => m_swingLeft = 1f;

    public bool Swinging() => m_swingLeft > 0f;
}
