/*
 * Unity component that, on Awake, builds an IDAllocator from startID and endID and forwards
 * allocate and release calls to it.
 */
using UnityEngine;
using System;

public class VoiceSourceIDAllocator : MonoBehaviour
{
    public int startID;
    public int endID;

    private IDAllocator idAllocator;

    // Use this for initialization
    void Awake()
    {
        // Negatives are rejected because the uint casts would turn -1 into 4294967295.
        if (startID < 0 || endID < 0)
        {
            throw new Exception("Only positive IDs can be allocated");
        }
        idAllocator = new IDAllocator((uint)startID, (uint)endID);
    }


    public uint AllocateID()
    {
        return idAllocator.AllocateID();
    }

    public void DeallocateID(uint ID)
    {
        idAllocator.DeallocateID(ID);
    }
}
