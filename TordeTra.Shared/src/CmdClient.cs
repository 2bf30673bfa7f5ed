/*
 * Runs system tools as child processes, mostly through a shell with -c, and turns their standard
 * output into plain answers: config-folder and socket rights, firewall presence, service state,
 * kernel release and whether a path lies on LUKS-encrypted storage. Each call starts its own
 * process, reads standard output to the end and then waits for exit. Nothing but the logger is
 * kept between calls. Failures end in fallback values such as false, "error" or "UnknownVersion"
 * instead of exceptions.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TordeTra.Shared;

public class CmdClient
{
    private Logger _logger;

    public CmdClient(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gives the folder tree owner-only rights. The path goes in as $1, not inside the command
    /// text, so spaces or quotes in it are not parsed by the shell. A null path becomes an empty
    /// argument; chmod then fails and nothing reports it.
    /// </summary>
    public void ChangeConfigFolderPermission(string configsPath)
    {
        RunCommand("chmod -R 0700 \"$1\"", "/bin/sh", configsPath ?? string.Empty);
    }

    public void ChangeSocketRights()
    {
        // Lets every user write to the socket file, so processes of other accounts can connect.
        // The fixed path is the one .NET uses for a pipe named TordeTraPipe.
        RunCommand("chmod a+w /tmp/CoreFxPipe_TordeTraPipe", "/bin/sh");
    }

    public void RemoveAppSocket()
    {
        RunCommand("rm -f /tmp/CoreFxPipe_TordeTraAppPipe", "/bin/sh");
    }

    /// <summary>
    /// True if either iptables or nftables prints rules. A false result means both commands failed
    /// or printed nothing; it does not separate "no firewall" from "tool missing". iptables always
    /// prints its chains' policies, so a policy that accepts all is not counted as a rule.
    /// </summary>
    public bool GetFirewallStatus()
    {
        // The shell returns grep's exit status, which is non-zero when every line was filtered
        // out. Example: output of only "-P INPUT ACCEPT", "-P FORWARD ACCEPT" and "-P OUTPUT
        // ACCEPT" leaves no lines and exit 1, so nftables is checked next.
        if (FirewallStatusCommand("iptables -S | grep -v '^-P .* ACCEPT$'"))
        {
            return true;
        }
        else if (FirewallStatusCommand("nft list tables"))
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// With no parameters, the command is embedded in one argument string. With parameters, each
    /// item is its own argv entry: fileName fills $0 and the parameters fill $1, $2 and on. For
    /// example, ("chmod -R 0700 \"$1\"", "/bin/sh", "/etc/app") runs sh -c with /etc/app as $1.
    /// Exceptions are logged and return "error".
    /// </summary>
    private string RunCommand(string command, string fileName, params string[] parameters)
    {
        try
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                if (parameters.Length == 0)
                {
                    process.StartInfo.Arguments = $"-c \" {command} \"";
                }
                else
                {
                    process.StartInfo.ArgumentList.Add("-c");
                    process.StartInfo.ArgumentList.Add(command);
                    process.StartInfo.ArgumentList.Add(fileName);
                    foreach (string parameter in parameters)
                        process.StartInfo.ArgumentList.Add(parameter);
                }
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                // Output is drained before WaitForExit, because a child blocked writing to a full
                // output pipe would otherwise never exit.
                string results = process.StandardOutput.ReadToEnd();

                process.WaitForExit();
                return results;
            }
        }
        catch (Exception error)
        {
            _logger.Error(error);
            return "error";
        }
    }

    /// <summary>
    /// True only for exit status 0 together with some output. An exit 0 with empty output, such as
    /// nft listing no tables, counts as no firewall. Exceptions go to the console and give false.
    /// </summary>
    private bool FirewallStatusCommand(string command)
    {
        try
        {
            string fileName = "/bin/sh";
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = $"-c \" {command} \"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                string results = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode == 0 && results.Length > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception.Message);
            return false;
        }
    }

    public bool CheckServiceRunning(string serviceName)
    {
        try
        {
            // Only letters, digits and _ . @ : - pass, so an empty or odd name returns false
            // without starting a process. A null name makes IsMatch throw, and the catch returns
            // false.
            if (!Regex.IsMatch(serviceName, @"^[a-zA-Z0-9_.@:-]+$"))
            {
                return false;
            }

            string fileName = "/usr/bin/systemctl";
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.ArgumentList.Add("is-active");
                process.StartInfo.ArgumentList.Add(serviceName);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                string results = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Only the exact state word active counts; activating, reloading or failed all
                // give false.
                if (results.Trim() == "active")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception.Message);
            return false;
        }
    }

    public string KernelVersion()
    {
        try
        {
            string command = "uname -r";
            string fileName = "/bin/bash";
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = $"-c \" {command} \"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                string results = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return results.Trim();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return "UnknownVersion";
        }
    }

    /// <summary>
    /// Works in three stages: list partitions, sort them by LUKS header, then match mount points.
    /// Each stage has its own catch, so a failing stage leaves its lists as far as they got and the
    /// later stages still run. False stands unless a match proves encryption.
    /// </summary>
    public bool GetDiskEncryption(string path)
    {
        bool isEncrypted = false;
        List<string> partitions = new List<string>();
        List<string> encryptedPartitions = new List<string>();
        List<string> unencryptedPartitions = new List<string>();

        try
        {
            // The options mean: -l list, -n no header, -p full paths, -o two columns, and -e7
            // leaves out devices with major number 7. A partition line looks like "/dev/sda2
            // part", and its first field becomes the entry.
            string command = $"lsblk -lnpo NAME,TYPE -e7";
            string fileName = "/bin/bash";
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = $"-c \" {command} \"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                using (var reader = process.StandardOutput)
                {
                    string? output;
                    while ((output = reader.ReadLine()) != null)
                    {
                        if (output.Contains("part"))
                        {
                            partitions.Add(output.Split()[0]);
                        }
                    }
                }

                process.WaitForExit();
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception.Message);
        }

        try
        {
            foreach (string part in partitions)
            {
                // echo $? prints cryptsetup's exit status, which is 0 when the device has a LUKS
                // header. Any output line other than "0" files the partition as unencrypted.
                string command = "cryptsetup isLuks \"$1\"; echo $?";
                string fileName = "/bin/bash";
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = fileName;
                    process.StartInfo.ArgumentList.Add("-c");
                    process.StartInfo.ArgumentList.Add(command);
                    process.StartInfo.ArgumentList.Add(fileName);
                    process.StartInfo.ArgumentList.Add(part);
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.Start();

                    using (var reader = process.StandardOutput)
                    {
                        string? output;
                        while ((output = reader.ReadLine()) != null)
                        {
                            if (output == "0")
                            {
                                encryptedPartitions.Add(part);
                            }
                            else
                            {
                                unencryptedPartitions.Add(part);
                            }
                        }
                    }

                    process.WaitForExit();
                }
            }
        }
        catch (Exception exception)
        {
            // One failure ends the loop, so partitions after the failing one end up in neither
            // list.
            _logger.Info(exception.Message);
        }

        try
        {
            _logger.Info($"EncryptedParts {encryptedPartitions.Count}");

            if (path == "/")
            {
                foreach (var encryptedPartitionLocation in encryptedPartitions)
                {
                    if (ContainsMountPoints(path, encryptedPartitionLocation))
                    {
                        isEncrypted = true;
                    }
                }
            }
            else
            {
                foreach (var encryptedPartitionLocation in encryptedPartitions)
                {
                    if (ContainsMountPoints(path, encryptedPartitionLocation))
                    {
                        isEncrypted = true;
                    }
                }

                // Fallback when path is not itself a mount point of an encrypted partition: it
                // counts as encrypted if root is on an encrypted partition and no unencrypted
                // partition is mounted exactly at path. Example: with root on LUKS /dev/sda2, path
                // "/home" without its own partition gives true, while a plain /dev/sdb1 mounted on
                // /home gives false.
                if (!isEncrypted)
                {
                    bool containsSystemEncrypt = false;
                    foreach (var encryptedPartitionLocation in encryptedPartitions)
                    {
                        if (ContainsMountPoints("/", encryptedPartitionLocation))
                        {
                            containsSystemEncrypt = true;
                        }
                    }

                    if (containsSystemEncrypt)
                    {
                        bool notCrypted = false;
                        foreach (var unencryptedPartitionLocation in unencryptedPartitions)
                        {
                            if (ContainsMountPoints(path, unencryptedPartitionLocation))
                            {
                                notCrypted = true;
                            }
                        }

                        if (!notCrypted)
                        {
                            isEncrypted = true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }

        return isEncrypted;
    }

    /// <summary>
    /// Compares each output line with path exactly, so "/home" never matches "/home/user". lsblk
    /// also lists the device's children, so a LUKS partition shows the mount point of its opened
    /// mapping. Exceptions are not caught here and land in the caller's catch; the bars in the log
    /// show stray spaces.
    /// </summary>
    private bool ContainsMountPoints(string path, string part)
    {
        string command = "lsblk -lnpo MOUNTPOINTS \"$1\"";
        string fileName = "/bin/bash";
        using (Process process = new Process())
        {
            process.StartInfo.FileName = fileName;
            process.StartInfo.ArgumentList.Add("-c");
            process.StartInfo.ArgumentList.Add(command);
            process.StartInfo.ArgumentList.Add(fileName);
            process.StartInfo.ArgumentList.Add(part);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();

            using (var reader = process.StandardOutput)
            {
                string? output;
                while ((output = reader.ReadLine()) != null)
                {
                    _logger.Info($"|{output}|");
                    if (output == path)
                        return true;
                }
            }

            process.WaitForExit();
        }

        return false;
    }
}
