/*
 * Dials and tears down an IKEv2 tunnel by running Windows rasdial.exe against a phonebook file
 * rewritten for each attempt. Connect keeps the configuration, which Reconnect redials and
 * StartMonitoring reads; Disconnect clears it. DoConnect writes an entry under a random name, runs
 * rasdial through ProtocolProcess, then kills that process. A Pinger watches the tunnel, and its
 * failure disposes it and raises OnTunnelFailed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain;
using MireZa.TordeTra.Services.Proto.Domain.Models;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents;

public class IKEv2 : IAgent, IDisposable
{
	private Pinger? _pinger;
	private IKEv2Config? _currentConfig;
	private bool _disposed;
	private readonly global::TordeTra.Shared.Logger _logger;
	private readonly ProtocolProcess _protocolProcess;
	private readonly GuidGetter _guidGetter;
	private readonly string _port;
	private readonly string _phoneBookPath;

	public string Name { get; } = "ikev2";
	public string ApiName { get; } = "ikev2";

	public event Action? OnTunnelFailed;

	public IKEv2(global::TordeTra.Shared.Logger logger, ProtocolProcess protocolProcess, GuidGetter guidGetter, string phoneBookPath, string port)
	{
		_protocolProcess = protocolProcess;
		_logger = logger;
		_guidGetter = guidGetter;
		_port = port;
		_phoneBookPath = phoneBookPath;
	}

	public async Task<bool> Connect(
	    IVPNConfig configuration,
	    string os,
	    string appVersion,
	    string gatewayUUID,
	    CancellationToken cancellationToken)
	{
		// A non-IKEv2 configuration throws here, outside the try, so the caller gets the exception
		// and not a false result.
		_currentConfig = configuration as IKEv2Config
			?? throw new ConfigParseException("Expected IKEv2Config");

		try
		{
			return await DoConnect(_currentConfig);
		}
		catch (Exception ex)
		{
			_logger.Info(ex);
			return false;
		}
	}

	public async Task<bool> Disconnect()
	{
		try
		{
			StopMonitoring();
			return await DoDisconnect();
		}
		catch (Exception ex)
		{
			_logger.Info(ex);
			return false;
		}
		finally
		{
			// Clearing the configuration even when teardown fails makes a later Reconnect return
			// Retry and StartMonitoring do nothing.
			_currentConfig = null;
		}
	}

	public async Task<ReconnectResult> Reconnect(CancellationToken cancellationToken)
	{
		// With no stored configuration, from never connecting or after Disconnect, there is
		// nothing to redial.
		if (_currentConfig == null)
		{
			return ReconnectResult.Retry;
		}

		// Stopping first detaches HandleTunnelFailed, so the deliberate teardown below cannot
		// raise OnTunnelFailed through the old pinger.
		StopMonitoring();
		// Disconnect old IKEv2 tunnel
		await DoDisconnect();

		var result = await DoConnect(_currentConfig);
		return result ? ReconnectResult.Success : ReconnectResult.Retry;
	}

	public void StartMonitoring(string? clientPrivateIp, string? gwPrivateIp, int? metric)
	{
		if (_currentConfig == null)
		{
			return;
		}

		// The pinger is built with the stored configuration's GwPrivateIp, while the gwPrivateIp
		// argument goes on to Start.
		_pinger = new Pinger(_logger, _currentConfig.GwPrivateIp);
		_pinger.OnTunnelFailed += HandleTunnelFailed;
		_pinger.Start(clientPrivateIp, gwPrivateIp, metric);
	}

	public void StopMonitoring()
	{
		if (_pinger == null)
		{
			return;
		}

		_pinger.OnTunnelFailed -= HandleTunnelFailed;
		_pinger.Stop();
		_pinger.Dispose();
		_pinger = null;
	}

	public async Task OnNetworkChanged()
	{
		// Trigger immediate health check
		_pinger?.TriggerImmediateCheck();
	}

	public async Task<bool> KillTheProcessIfRuns()
	{
	    return await DoDisconnect();
	}

	private void HandleTunnelFailed()
	{
		// Clearing the field before raising the event makes a later StopMonitoring return early.
		_pinger?.Dispose();
		_pinger = null;
		OnTunnelFailed?.Invoke();
	}

	private async Task<bool> DoConnect(IKEv2Config config)
	{
		try
		{
			var result = false;
			// A fresh five-character suffix from 36 symbols per dial gives each attempt its own
			// entry name, e.g. "TordeTra-ikev2-K3Z9Q".
			var connectionName = "TordeTra-ikev2-" + RandomString(5);
			CreatePhoneBook(config, connectionName);

			// The arguments are, in order, the entry name, username, password and phonebook path,
			// each quoted.
			var connectionArguments = $"\"{connectionName}\" \"{config.VpnUsername}\" \"{config.VpnPassword}\" /PHONEBOOK:\"{_phoneBookPath}\"";

			try
			{
				// Passes the success text, the texts for errors 623 and 800 and a 30000 ms limit
				// to ProtocolProcess.Connect.
				result = await _protocolProcess.Connect("rasdial.exe", connectionArguments,
				    "Successfully connected to", 
				    new[]{"Remote Access error 623", "Remote Access error 800"},
				    VPNAgents.IKEv2, 30000);
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}

			try
			{
				// The process is killed whether or not the dial succeeded, and a failure here is
				// only logged, so the result still returns.
				_protocolProcess.KillAndDisposeProcess();
			}
			catch (Exception e)
			{
				_logger.Debug(e);
			}

			return result;
		}
		catch (Exception e)
		{
			// An IOException, for example from writing the phonebook, is logged only at debug
			// level.
			if (e is IOException)
			{
				_logger.Debug(e);
				return false;
			}

			_logger.Error(e);
			return false;
		}
	}

	private async Task<bool> DoDisconnect()
	{
		try
		{
			return await _protocolProcess.Disconnect("rasdial.exe", "/disconnect", "Command completed successfully.", 20000);
		}
		catch (Exception e)
		{
			if (e is not ObjectDisposedException)
			{
				_logger.Error(e);
			}

			// Every failure counts as disconnected; only ObjectDisposedException goes unlogged.
			return true;
		}
	}

	/**
	 * This function builds a phonebook entry for a self-created connection.
	 * This phonebook entry is a set of properties used by Windows to create
	 * the VPN connection and points the VPN client to the correct hostname.
	 */
	private void CreatePhoneBook(IKEv2Config config, string connectionName)
	{
		// Create and write all configurations
		var configPhoneBookLine =
		    "\r\n[" + connectionName + "]\r\nGuid=" + _guidGetter.GetGuid() +
		    "\r\nMEDIA=rastapi\r\nIpPrioritizeRemote=1\r\nDevice=WAN Miniport (IKEv2)\r\nPort=VPN" + _port + "-0" +
		    "\r\nDEVICE=vpn\r\nPhoneNumber=" + config.Hostname + "\r\n";
		// CreateText overwrites the file, so it holds only the latest entry; a port of "2" gives
		// "Port=VPN2-0".
		using var writer = File.CreateText(_phoneBookPath);
		writer.WriteLine(configPhoneBookLine);
	}

	private string RandomString(int length)
	{
		// Each call seeds a new Random, and each of the five characters is drawn independently
		// from the 36 symbols.
		var random = new Random();
		const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
		return new string(Enumerable.Repeat(chars,
				length)
			.Select(s => s[random.Next(s.Length)]).ToArray());
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// Disposal only stops monitoring, and a second call returns early.
		StopMonitoring();
		_disposed = true;
	}
}
