using UnityEngine;
using System.Collections; 
using System.Collections.Generic;  
using GameLogic; 

public class VFXManager : MonoBehaviour
{
    private static VFXManager _instance;
    public static VFXManager Instance
    {
        get
        {
            if (_instance == null)
            {
                // The lookup result is cached, so the scene is searched only until an instance is
                // found. It stays null when no VFXManager exists, so callers must allow for a null
                // Instance.
                _instance = FindFirstObjectByType<VFXManager>();
            }
            return _instance;
        }
    }

    [SerializeField]
    private GameObject _muzzleFlashPrefab;
    [SerializeField]
    private GameObject _yellowGreenSlashPrefab;
    [SerializeField]
    private GameObject _purpleVortexPrefab;
    [SerializeField]
    private GameObject _healPrefab;
    [SerializeField]
    private GameObject _buffPrefab;
    [SerializeField]
    private GameObject _otherPrefab;

    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
        }
        else if (_instance != this)
        {
            // A second manager destroys its own GameObject, so one instance stays in charge of
            // every effect.
            Destroy(gameObject);
        }
    }

    // Method to initiate the random flashing at multiple target positions
    public void PlayAreaAttackEffect(List<Character> targets, float duration = 1f)
    {
        // The coroutine reads targets[0], so an empty or null list has to stop here.
        if (_muzzleFlashPrefab == null || targets == null || targets.Count == 0) return;

        // Start the coroutine to handle the effect
        StartCoroutine(AreaAttackEffectCoroutine(targets, duration));
    }

     
    // Coroutine to randomly instantiate the flash at each target for the duration
    private IEnumerator AreaAttackEffectCoroutine(List<Character> targets, float duration)
    {
        float elapsed = 0f;
        // Each flash lives 0.2 seconds, so several flashes overlap at any moment.
        float flashInterval = 0.005f;  

        // The first target still shown seeds the bounds; inactive or destroyed targets are
        // skipped so they neither end the effect nor stretch the area.
        var first = targets.Find(t => t.InstantiatedObject != null && t.InstantiatedObject.activeSelf);
        if (first == null) yield break; // Skip if every target is destroyed or hidden

        // Calculate the bounds to cover all the targets
        Bounds bounds = new Bounds(first.InstantiatedObject.transform.position, Vector3.zero);
        foreach (var target in targets)
        {
            if (target.InstantiatedObject != null && target.InstantiatedObject.activeSelf)
            {
                bounds.Encapsulate(target.InstantiatedObject.transform.position); // Encapsulate all target positions
            }
        }

        // Expand the bounds a bit to create a wider area effect
        bounds.Expand(2f);  

        // A duration of zero or less spawns no flash at all.
        while (elapsed < duration)
        {
            // Randomly select a position within the bounds for the flash effect
            Vector3 randomPos = new Vector3(
                Random.Range(bounds.min.x, bounds.max.x),
                Random.Range(bounds.min.y + 0.5f, bounds.max.y + 1.5f),  
                Random.Range(bounds.min.z - 1f, bounds.max.z - 1f)
            );

            // Instantiate the muzzle flash at the random position
            GameObject flash = Instantiate(_muzzleFlashPrefab, randomPos, Quaternion.identity);
            flash.SetActive(true);

            // Randomly scale the flash for a dynamic effect
            float sizeMultiplier = Random.Range(0.8f, 1.5f);
            flash.transform.localScale = Vector3.one * sizeMultiplier;

            // Random rotation for extra variety
            flash.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(0, 360));

            // Destroy the flash after it has had time to flash
            Destroy(flash, 0.2f);

            // Wait before the next flash
            // Frames usually last longer than 0.005 seconds, so each wait takes about one frame:
            // elapsed grows by the longer of the two, and the burst lasts about duration seconds.
            elapsed += Mathf.Max(flashInterval, Time.deltaTime);
            yield return new WaitForSeconds(flashInterval);
        }
    }

    public void PlaySlashEffect(Character target)
    {
        // A null target or one without a spawned object plays nothing.
        if (_yellowGreenSlashPrefab == null || target?.InstantiatedObject == null) return;

        Vector3 pos = target.InstantiatedObject.transform.position;
        pos.y += 1f;
        // The slash sits 1 unit up and 0.5 toward the camera side in z, in front of the character.
        pos.z -= 0.5f;

        GameObject slash = Instantiate(_yellowGreenSlashPrefab, pos, Quaternion.identity);
        slash.SetActive(true);

        // Random rotation
        slash.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(-30f, 30f));

        // Each effect has its own fixed lifetime, between 1 and 2 seconds across these methods.
        Destroy(slash, 1f);
    }

    public void PlayDebuffEffect(Character target)
    {
        if (_purpleVortexPrefab == null || target?.InstantiatedObject == null) return;

        Vector3 pos = target.InstantiatedObject.transform.position;
        pos.y += 0.5f;

        GameObject vortex = Instantiate(_purpleVortexPrefab, pos, Quaternion.identity);
        vortex.SetActive(true);

        Destroy(vortex, 2f);
    }
    public void PlayHealEffect(Character target)
    {
        if (_healPrefab == null || target?.InstantiatedObject == null) return;

        Vector3 pos = target.InstantiatedObject.transform.position;
        
        GameObject heal = Instantiate(_healPrefab, pos, Quaternion.identity);
        heal.SetActive(true);

        Destroy(heal, 2f);
    }
    public void PlayBuffEffect(Character target)
    {
        if (_buffPrefab == null || target?.InstantiatedObject == null) return;

        Vector3 pos = target.InstantiatedObject.transform.position;
        pos.y += 1.5f;

        GameObject buff = Instantiate(_buffPrefab, pos, Quaternion.identity);
        buff.SetActive(true);

        Destroy(buff, 2f);
    }
    public void PlayOtherEffect(Character target)
    {
        if (_otherPrefab == null || target?.InstantiatedObject == null) return;

        Vector3 pos = target.InstantiatedObject.transform.position;
        pos.y += 1f;

        GameObject effectObj = Instantiate(_otherPrefab, pos, Quaternion.identity);
        effectObj.SetActive(true);

        Destroy(effectObj, 1.5f);
    }
}
