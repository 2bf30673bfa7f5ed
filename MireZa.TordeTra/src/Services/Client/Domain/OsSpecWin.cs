/*
 * Defines the Windows counterpart of OsSpecLinux: a holder for antivirus results and four security
 * flags, each mapped by its attribute to a fixed snake_case JSON key such as "os_outdated" or
 * "smb1_disabled".
 */
using Microsoft.Win32;
using System.DirectoryServices.AccountManagement;
using TordeTra.Shared;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Client.Boundary;
using MireZa.TordeTra.Services.Client.Domain.Models;
using System.Management;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MireZa.TordeTra.Services.Client.Domain;

/// <summary>
/// Values come in only through the primary constructor, and each property is initialized from its
/// matching parameter and stays settable afterwards.
/// </summary>
public class OsSpecWin(
    List<AntivirusResult> antivirus, 
    bool osOutdated, 
    bool firewallEnabled, 
    bool diskEncryptionEnabled, 
    bool smb1Disabled)
{
    [JsonPropertyName("antivirus")]
    public List<AntivirusResult> Antivirus { get; set; } = antivirus;
    
    [JsonPropertyName("os_outdated")]
    public bool OsOutdated { get; set; } = osOutdated;
    
    [JsonPropertyName("firewall_enabled")]
    public bool FirewallEnabled { get; set; } = firewallEnabled;
    
    [JsonPropertyName("disk_encryption_enabled")]
    public bool DiskEncryptionEnabled { get; set; } = diskEncryptionEnabled;
    
    [JsonPropertyName("smb1_disabled")]
    public bool SMB1Disabled { get; set; } = smb1Disabled;
}
