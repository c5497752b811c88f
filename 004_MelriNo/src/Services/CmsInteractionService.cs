/*
 * Reports this machine to a CMS over HTTP. It derives a stable machine code by hashing hardware
 * identifiers with SHA-256 and encrypts the local IP with AES using the configured key and IV. It
 * then posts JSON to endpoints under the configured base URL. Both senders use the same snake_case
 * options and stamp each message with a freshly computed machine code, so status and fill reports
 * carry the same device identity.
 */
using HardwareAccess.Domain;
using HardwareAccess.Domain.Enum;
using HardwareAccess.Exceptions;
using MelriNo.DataTransfer;
using MelriNo.Utility;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using FillStatus = MelriNo.DataTransfer.Enum.FillStatus;

namespace MelriNo.Services;

public class CmsInteractionService
{
    private readonly JsonSerializerOptions _serializerOptions;
    private readonly MachineSettings _settings;
    private readonly string _encrKey;
    private readonly string _encrIV;
    /// <summary>
    /// One hasher is kept for the object's lifetime and reused by every GenerateMachineCode call.
    /// </summary>
    private readonly SHA256 _sha256 = SHA256.Create();

    public CmsInteractionService(MachineSettings settings)
    {
        _settings = settings;
        _encrKey = _settings.CmsSettings.Key;
        _encrIV = _settings.CmsSettings.IV;
        _serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        // Enums are written as camelCase strings, and the true flag still lets integer values be
        // read back.
        _serializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
    }
    
    public async Task SendMachineStatus()
    {
        using var client = new HttpClient();
        var machineStatus = GetMachineStatus();
        var jsonMachine = JsonSerializer.Serialize(machineStatus, _serializerOptions);
 
        // The path is appended with no separator, so ApiBaseUrl must end with a slash.
        var request = new HttpRequestMessage(HttpMethod.Post, _settings.CmsSettings.ApiBaseUrl + "machine-code");
        request.Content = new StringContent(jsonMachine, Encoding.UTF8, "application/json");

        var response = await client.SendAsync(request);

        // A non-success status surfaces here as a bare HttpRequestException, whereas
        // SendFillStatus wraps it together with the response body.
        response.EnsureSuccessStatusCode();
    }

    public MachineStatus GetMachineStatus()
    {
        var machineIp = IpAddressUtility.GetLocalIpForDefaultRouteInterface();
        // AES-CBC with a fixed key and IV gives the same ciphertext for the same IP, so the sender
        // hash stays constant as long as the address does.
        var ipHash = EncryptToBase64(machineIp.ToString());
        return new MachineStatus()
        {
            SenderHash = ipHash,
            MachineCode = GenerateMachineCode()
        };
    }

    public async Task SendFillStatus(FillStatus fillStatus)
    {
        var request = new
        {
            FillStatus = fillStatus,
            MachineCode = GenerateMachineCode()
        };

        using var client = new HttpClient();
        var json = JsonSerializer.Serialize(request, _serializerOptions);
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, _settings.CmsSettings.ApiBaseUrl + "notifications");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await client.SendAsync(httpRequest);

        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            throw new SoftwareOperationException($"Request to CMS failed with status {response.StatusCode}: {responseBody}");
        }
    }

    public string GenerateMachineCode()
    {
        var motherboardSN = MachineIdentificationUtility.GetMotherboardSerialNumber();
        var processorID = MachineIdentificationUtility.GetProcessorId();
        // The two identifiers are joined with no separator before hashing. The 32-byte digest
        // becomes a 44-character Base64 string that is identical on every call on the same
        // hardware.
        var concatSnId = motherboardSN + processorID;
        var messageBytes = Encoding.ASCII.GetBytes(concatSnId);
        var hashValue = _sha256.ComputeHash(messageBytes);

        return Convert.ToBase64String(hashValue);
    }
    
    public string EncryptToBase64(string plainText, string ?key = null, string? iv = null)
    {
        if (key == null) key = _encrKey;
        if (iv == null) iv = _encrIV;
        using var aes = Aes.Create();
        // The key must encode to 16, 24 or 32 UTF-8 bytes and the IV to 16, or these setters
        // throw.
        aes.Key = Encoding.UTF8.GetBytes(key);
        aes.IV = Encoding.UTF8.GetBytes(iv);
        aes.Mode = CipherMode.CBC;
        using var encryptor = aes.CreateEncryptor();
        using var ms = new System.IO.MemoryStream();
        // Leaving this block disposes the writer and the crypto stream, which flushes the final
        // padded block into ms. Reading ms before that would give truncated ciphertext.
        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        using (var sw = new System.IO.StreamWriter(cs))
        {
            sw.Write(plainText);
        }

        ms.Flush();
        return Convert.ToBase64String(ms.ToArray());    
    }
}
