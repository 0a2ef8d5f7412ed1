// Stand-in for the game (Valheim): plain. VisEquipment, the visible equipment models on a character.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public Transform m_leftHand;
    public Transform m_rightHand;
    public bool m_isPlayer;
    public bool m_isArmorStand;

    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_rightBackItemInstance;
    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public bool m_weaponTrails;

    public void OnEnable()
    {
        Instances.Add(this);
    }

    public void OnDisable()
    {
        Instances.Remove(this);
    }

    /// <summary>
    /// The variant is ignored here, so only the item hash picks the model; the game also applies
    /// the variant.
    /// </summary>
    public bool SetRightHandEquipped(int hash, int variant)
    {
        if (m_currentRightItemHash == hash)
        {
            return false;
        }
        Object.Destroy(m_rightItemInstance);
        m_rightItemInstance = hash != 0 ? AttachItem(hash, m_rightHand) : null;
        m_currentRightItemHash = hash;
        return true;
    }

    public bool SetLeftHandEquipped(int hash, int variant, int backHash)
    {
        if (m_currentLeftItemHash == hash)
        {
            return false;
        }
        Object.Destroy(m_leftItemInstance);
        m_leftItemInstance = hash != 0 ? AttachItem(hash, m_leftHand) : null;
        m_currentLeftItemHash = hash;
        return true;
    }

    // A copy of the item's model (its prefab's "attach" child) on the joint.
    private GameObject AttachItem(int hash, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null)
        {
            return null;
        }
        return Object.Instantiate(attach.gameObject, joint);
    }

    /// <summary>
    /// Only the hashes are recorded; unlike the game, no model is put on the back, and the variants
    /// are ignored.
    /// </summary>
    public bool SetBackEquipped(int leftItem, int rightItem, int leftVariant, int rightVariant, int backVariant)
    {
        if (m_currentLeftBackItemHash == leftItem && m_currentRightBackItemHash == rightItem)
        {
            return false;
        }
        m_currentLeftBackItemHash = leftItem;
        m_currentRightBackItemHash = rightItem;
        return true;
    }

    public void SetWeaponTrails(bool enabled)
    {
        m_weaponTrails = enabled;
    }
}
