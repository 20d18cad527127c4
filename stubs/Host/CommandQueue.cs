// Stand-in for the Command Queue mod (no registry serves it): only what AiqueOdio calls.
using System;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
namespace CommandQueue
{
    [BepInPlugin("com.kuberoot.commandqueue", "CommandQueue", "1.0.0")]
    public class CommandQueuePlugin : BaseUnityPlugin { }
    public class UIManager : MonoBehaviour
    {
        public GameObject queueContainer;
        int displayingQueues = 1;
        public int DisplayingQueues
        {
            get => displayingQueues;
            set { if (displayingQueues == value) return; displayingQueues = value; if (queueContainer != null) queueContainer.SetActive(value == 0); }
        }
        void Awake() => CreateQueueContainer();
        void CreateQueueContainer()
        {
            queueContainer = new GameObject("QueueContainer");
            queueContainer.transform.SetParent(transform, false);
            queueContainer.SetActive(displayingQueues == 0);
            Action<int, MPButton> setupSelectionButton = (int index, MPButton button) =>
            {
                PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex((ItemIndex)index));
                button.interactable = pickup != null;
                if (pickup == null) return;
                button.name = "Select" + pickup.itemIndex;
            };
            for (int i = 0; ItemCatalog.GetItemDef((ItemIndex)i) != null; i++)
            {
                var buttonObject = new GameObject("SelectionButton", typeof(MPButton));
                buttonObject.transform.SetParent(queueContainer.transform, false);
                setupSelectionButton(i, buttonObject.GetComponent<MPButton>());
            }
        }
    }
}
