/*
 * Checks an encrypted key file against this machine and the configured LICENSE hash, and sets
 * cm.LICENSED from the result. The key file beside the executable holds one encrypted line. Once
 * decrypted, it splits on newlines into at least eleven "label = value" fields in a fixed order.
 * The OS caption, the processor IDs, and the host name with its first address must match the
 * corresponding fields. Next, a SHA-256 of the fields in a second order must equal LICENSE.
 * Finally, the expiry date must be today or later.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ERA.Core;


namespace ERA.Licensing
{
	public class Licensing
	{
		private ConfigManager cm;

		/// <summary>
		/// cm is stored, so LICENSED changes made here are seen by every component holding the same
		/// ConfigManager.
		/// </summary>
		public Licensing(ref ConfigManager cm)
		{
			this.cm = cm;
		}

		public void ValidateLicense()
		{
			cm.logger.log("DEBUG", "start ValidateLicense");

			string filepath = cm.INSTALLATION_PATH + "\\ERA.key";
			// Only the first line of the key file is read; it is decrypted with a fixed
			// passphrase.
			string[] key = StringCipher.Decrypt(cm.OpenFileOneLine(filepath), "LICENSE_PASSPHRASE_PLACEHOLDER").Split('\n');

			string buyer = key[0];
			string email = key[1];
			string expirationDate = key[4];
			string macAddress = key[3];
			string memoryRAM = key[6];
			string motherboard = key[5];
			string name = key[2];
			string order = key[7];
			string os = key[8];
			string processorId = key[9];
			string publicIP = key[10];

			// The hash input reorders the fields and joins them with newlines. LICENSE must be the
			// hex digest of exactly this string, so changing the order or the separator changes
			// the digest for every key file.
			string licenseFile = publicIP + "\n" + macAddress + "\n" + memoryRAM + "\n" + processorId + "\n" + email + "\n" + expirationDate + "\n" + motherboard + "\n" + buyer + "\n" + order + "\n" + os + "\n" + name;

			//get local architecture
			string osLocal = GetOS();
			string cpu = GetCPU();
			string ip = GetIP();

			// Each field is compared on the text between its first and second '='. GetCPU adds a
			// trailing comma after each processor, so for one processor with ID X the stored field
			// must read "X,".
			if (os.Split('=')[1].Trim() == osLocal
				&& processorId.Split('=')[1].Trim() == cpu
				&& publicIP.Split('=')[1].Trim() == ip)
			{
				if (GetSHA256(licenseFile) == cm.LICENSE)
				{
					DateTime localDay = DateTime.Today;
					string expDate = expirationDate.Split('=')[1].Trim();

					// ParseExact requires the day/month/four-digit-year form. Because the
					// comparison is >= against today's midnight, a license still passes on its
					// expiry day.
					if (DateTime.ParseExact(expDate, "dd/MM/yyyy", CultureInfo.InvariantCulture) >= localDay)
					{
						cm.LICENSED = true;
					}
					else
					{
						cm.LICENSED = false;
						cm.logger.log("ERROR", "The license expired on " + expDate + ".Please get a new license at https://licenses.vendor.example");
					}
				}
				else {
					cm.LICENSED = false;
					cm.logger.log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licenses.vendor.example");
				}
			}
			else
			{
				// A hardware mismatch only logs. LICENSED keeps its previous value: false at
				// startup, or the last result on later checks.
				cm.logger.log("ERROR", "This computer is not licensed");
			}
		}

		/// <summary>
		/// Hashes the ASCII bytes of the string and returns 64 lowercase hex characters.
		/// ASCIIEncoding turns non-ASCII characters into '?' before hashing.
		/// </summary>
		public string GetSHA256(string str)
		{
			SHA256 sha256 = SHA256.Create();
			ASCIIEncoding encoding = new ASCIIEncoding();
			byte[] stream = null;
			StringBuilder sb = new StringBuilder();
			stream = sha256.ComputeHash(encoding.GetBytes(str));
			for (int i = 0; i < stream.Length; i++) sb.AppendFormat("{0:x2}", stream[i]);
			return sb.ToString();
		}

		/// <summary>
		/// Returns the Caption of the first Win32_OperatingSystem instance, or "Unknown" when WMI
		/// returns none.
		/// </summary>
		public string GetOS()
		{
			object obj = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
			if (obj == null)
			{
				return "Unknown";
			}

			return obj.ToString();
		}

		/// <summary>
		/// Returns "hostname-&gt;address", using the first address DNS lists for this host; the
		/// resolver decides which address comes first.
		/// </summary>
		public string GetIP()
		{
			string strHostName = Dns.GetHostName();
			string clientIPAddress = Dns.GetHostByName(strHostName).AddressList[0].ToString();

			return strHostName + "->" + clientIPAddress;
		}

		/// <summary>
		/// Concatenates every processor entry's ProcessorID, each followed by a comma: two entries
		/// A and B give "A,B,".
		/// </summary>
		public string GetCPU()
		{
			string cpuInfo = "";

			ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select ProcessorID From Win32_processor");
			ManagementObjectCollection coleccion = searcher.Get();

			foreach (ManagementObject queObjeto in coleccion)
			{
				cpuInfo = cpuInfo + queObjeto["ProcessorID"].ToString() + ",";
			}

			return cpuInfo;
		}
	}
}
