namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Parses tc.guids text inventory into (offset, guid) records.
///
/// The pattern '##xxxxxxxx##' is the framing; 8 lowercase hex chars in the middle is the GUID.
/// Bytes outside this framing are ignored. Each GUID is returned as a string together with its
/// offset for cross-reference.
/// </summary>
public class GuidInventoryScanner
{
    public List<(int Offset, string Guid)> Scan(byte[] data)
    {
        List<(int Offset, string Guid)> results = [];

        // Pattern bytes: ## xx xx xx xx xx xx xx xx ## -> 12 bytes total.
        // Last index we can examine: data.Length - 12 (so that position 0+11 is data.Length-1).
        const int guidTotalBytes = 12;
        // Negative for inputs shorter than 12 bytes, so the loop never runs and an empty list is
        // returned.
        int endIndex = data.Length - guidTotalBytes;

        for (int ptr = 0; ptr <= endIndex; ptr++)
        {
            if (data[ptr] != 0x23 || data[ptr + 1] != 0x23)
                continue;
            if (data[ptr + 10] != 0x23 || data[ptr + 11] != 0x23)
                continue;

            bool allHex = true;

            for (int gi = 2; gi < 10; gi++)
            {
                byte b = data[ptr + gi];
                // Only lowercase hex is accepted; uppercase A-F makes the candidate fail.
                if (b is not (>= (byte)'0' and <= (byte)'9') and not (>= (byte)'a' and <= (byte)'f'))
                {
                    allHex = false;
                    break;
                }
            }

            if (!allHex)
                continue;

            string guidStr = System.Text.Encoding.ASCII.GetString(data, ptr + 2, 8);
            results.Add((ptr, guidStr));
            // Skip past the whole match (the loop adds the last 1) so framing bytes are not reused
            // for an overlapping match.
            ptr += guidTotalBytes - 1; 
        }

        return results;
    }
}
