using System.Management;

using System.Security;

/// <summary>
/// One cluster node, with the name of the cluster it belongs to.
/// </summary>
public struct ClusterInfo
{
    /// <summary>
    /// node name
    /// </summary>
    public string strNodeName;
    /// <summary>
    /// node instance id
    /// </summary>
    public string strNodeInstanceID;
    /// <summary>
    /// node address
    /// </summary>
    public string strNodeAddress;
    /// <summary>
    ///  cluster name
    /// </summary>
    public string strClusterName;
}
