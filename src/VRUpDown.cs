/*
 * Shifts the object named "[BuildingBlock] Camera Rig" and this object together, 0.15 units down
 * or up.
 */
using UnityEngine;

public class VRUpDown : MonoBehaviour
{
    public void Down()
    {
        GameObject.Find("[BuildingBlock] Camera Rig").transform.position -= new Vector3(0, 0.15f, 0);
        transform.position -= new Vector3(0, 0.15f, 0);
    }

    public void Up()
    {
        GameObject.Find("[BuildingBlock] Camera Rig").transform.position += new Vector3(0, 0.15f, 0);
        transform.position += new Vector3(0, 0.15f, 0);
    }
}
