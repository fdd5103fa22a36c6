/*
 * Plays a pickup's visual effect until a Player-tagged collider enters its trigger.
 */
using UnityEngine;
using UnityEngine.VFX;

public class LootDrop : MonoBehaviour
{
   public GameObject lootObject;
   public VisualEffect lootVFX;

   void Start()
   {
      lootVFX.Play();
   }

   // Update is called once per frame
   void Update()
   {

   }
   void OnTriggerEnter(Collider co)
   {
      if (co.gameObject.tag == "Player")
      {
         lootVFX.Stop();
         lootObject.SetActive(false);
         // The loot is hidden at once, but this object remains for five more seconds.
         Destroy(this.gameObject, 5);
      }
   }
}
