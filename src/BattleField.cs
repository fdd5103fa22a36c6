using UnityEngine;

/// <summary>
/// Holds no state or behaviour; both message methods are empty.
/// </summary>
public class BattleField : MonoBehaviour
{
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
