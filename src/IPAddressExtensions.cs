/*
 * Derives network and broadcast addresses by masking each byte of an address with a subnet mask,
 * then tests subnet membership by comparing network addresses. Address and mask must have the same
 * byte length (both IPv4 or both IPv6), otherwise ArgumentException is thrown.
 */
using System;
using System.Net;

public static class IPAddressExtensions {
    public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnet_mask) {
        byte[] ipAdressBytes = address.GetAddressBytes();
        byte[] subnetMaskBytes = subnet_mask.GetAddressBytes();

        if (ipAdressBytes.Length != subnetMaskBytes.Length) {
            throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
        }

        byte[] broadcastAddress = new byte[ipAdressBytes.Length];
        for (int i = 0; i < broadcastAddress.Length; i++) {
            broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
        }

        return new IPAddress(broadcastAddress);
    }

    public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnet_mask) {
        byte[] ipAdressBytes = address.GetAddressBytes();
        byte[] subnetMaskBytes = subnet_mask.GetAddressBytes();

        if (ipAdressBytes.Length != subnetMaskBytes.Length) {
            throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
        }

        byte[] broadcastAddress = new byte[ipAdressBytes.Length];
        for (int i = 0; i < broadcastAddress.Length; i++) {
            broadcastAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
        }

        return new IPAddress(broadcastAddress);
    }

    /// <summary>
    /// The extension target is address2; both addresses are masked with the same mask before
    /// comparing.
    /// </summary>
    public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnet_mask) {
        IPAddress network1 = address.GetNetworkAddress(subnet_mask);
        IPAddress network2 = address2.GetNetworkAddress(subnet_mask);

        return network1.Equals(network2);
    }

} 
