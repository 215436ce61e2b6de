/*
 * Checks a sales order save against a stored, encrypted product license and then against the state
 * of its linked purchase orders. Execute first loads the license row, decrypts its value with
 * DecryptString and parses it as a JSONLicense. When the expiry has passed, Execute writes the
 * license back with IsActive cleared, using EncryptString, and then rejects the save. Only after
 * the license passes does it read the order's status code and query the purchase orders whose
 * sales order field holds the order number. Every rejection is an InvalidPluginExecutionException,
 * which the outer catch blocks rewrap before it reaches the user.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// Plugin entry point called through Execute. The two string helpers build the same key and IV,
    /// so text written by EncryptString is what DecryptString reads back.
    /// </summary>
    public class ValidatePASalesOrder : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Only requests whose Target is a full Entity are handled. Any other request returns
            // without doing anything.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)context.InputParameters["Target"];

                // Rows of any other table return here, before the license is read.
                if (entity.LogicalName != "salesorder")
                    return;

                try
                {
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service acts as context.UserId, so the license lookup, the expiry
                    // write-back and the order queries all run with that user's permissions.
                    IOrganizationService orgService = serviceFactory.CreateOrganizationService(context.UserId);

                    bool isLicensed = false;

                    //license validation
                    QueryExpression query = new QueryExpression
                    {
                        EntityName = "new_briritiadata",
                        ColumnSet = new ColumnSet("new_product", "new_value"),
                        Criteria =
                        {
                            Conditions = { new ConditionExpression("new_product",ConditionOperator.Equal, "dynamiccrm-purchasingassistant") }
                        }
                    };

                    // Only the first matching license row is used. When no row matches, the else
                    // branch further down rejects the save.
                    var entity2 = orgService.RetrieveMultiple(query).Entities;



                    /// Code here follows up on the decrypted license code later
                    if (entity2.Count > 0)
                    {
                        if (entity2[0].Attributes.Contains("new_value") && entity2[0].Attributes["new_value"] != null)
                        {
                            string cipherText = Convert.ToString(entity2[0].Attributes["new_value"]);
                            // new_value holds Base64 AES ciphertext. A malformed value makes
                            // DecryptString throw, and the generic catch turns that into a
                            // rejection.
                            string decryptLicense = DecryptString(cipherText);
                            // JSON keys are matched to the public property names of JSONLicense,
                            // so the stored JSON has to use those exact names.
                            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONLicense));
                            var stream1 = new MemoryStream(Encoding.UTF8.GetBytes(decryptLicense));

                            // Making an object from the JSON decrypted data
                            JSONLicense licenseData = (JSONLicense)serializer.ReadObject(stream1);
                            // An inactive license rejects the save without looking at the expiry
                            // date.
                            if (licenseData.IsActive) //if license is marked active
                            {

                                // A null or empty ExpiryDate means there is no expiry, and both
                                // cases count as licensed.
                                if (licenseData.ExpiryDate != null)
                                {
                                    if (licenseData.ExpiryDate != "")
                                    {
                                        // Expects year, month and day separated by dashes. Fewer
                                        // than three parts, or parts that are not numbers, throw
                                        // here, and the generic catch turns that into a rejection.
                                        string[] expirydate = licenseData.ExpiryDate.Split(new[] { '-' });
                                        int year = Convert.ToInt32(expirydate[0]);
                                        int month = Convert.ToInt32(expirydate[1]);
                                        int day = Convert.ToInt32(expirydate[2]);

                                        DateTime date = new DateTime(year, month, day);

                                        // Neither date has a time part, so the comparison below
                                        // works in whole days.
                                        DateTime systemdate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);


                                        DateTime cutoffdate = date;

                                        // The comparison is strict. An expiry equal to today still
                                        // passes, and the license first fails on the following
                                        // day.
                                        if (systemdate > cutoffdate) //if license has expired
                                        {

                                            // After this is saved, later runs stop at the IsActive
                                            // check above and no longer parse the date.
                                            licenseData.IsActive = false; // make it false
                                                                          ///and re-serialize the JSON object to string
                                            MemoryStream strm = new MemoryStream();
                                            var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONLicense));
                                            ser.WriteObject(strm, licenseData);

                                            // Rewinds the stream so the reader starts at the
                                            // serialized JSON and not at its end.
                                            strm.Position = 0;

                                            var reader = new StreamReader(strm);

                                            string decryptedText = reader.ReadToEnd();

                                            /// This newly serialized string is encrypted again and saved to the database table
                                            string encryptedText = EncryptString(decryptedText);
                                            // Relies on the row's primary key coming back from
                                            // RetrieveMultiple even though the ColumnSet only
                                            // names new_product and new_value.
                                            Guid guid = new Guid(entity2[0].Attributes["new_briritiadataid"].ToString());
                                            // Loads the row again by its id and replaces only
                                            // new_value before calling Update.
                                            Entity app = orgService.Retrieve("new_briritiadata", guid, new ColumnSet("new_product", "new_value"));
                                            app["new_value"] = encryptedText;
                                            orgService.Update(app);

                                            // The generic catch below catches this throw, so the
                                            // user sees "Purchase Assistant Plugin: Please
                                            // activate license."
                                            throw new InvalidPluginExecutionException("Please activate license.");

                                        }
                                        else
                                        {
                                            isLicensed = true; // license is activated and expiry date is within the limit or empty
                                        }
                                    }
                                    else
                                    {
                                        isLicensed = true; // license is activated and expiry date is within the limit or empty
                                    }
                                }
                                else
                                {
                                    isLicensed = true; // license is activated and expiry date is within the limit or empty
                                }

                            }
                            else
                            {
                                throw new InvalidPluginExecutionException("Please activate license.");
                            }

                        }
                        else
                        {
                            throw new InvalidPluginExecutionException("There is no license. Please activate license.");
                        }
                    }
                    else
                    {
                        throw new InvalidPluginExecutionException("There is no license. Please activate license.");
                    }

                    // Every path through the license checks that does not throw sets isLicensed,
                    // so the code gets here only with a valid license.
                    if (isLicensed)
                    {

                        // The order checks run only when Target carries its own id. Target must
                        // also contain statuscode; if it does not, the next lookup throws and the
                        // generic catch rejects the save.
                        if (entity.Attributes.Contains("salesorderid"))
                        {
                            Guid SalesOrderId = new Guid(entity.Attributes["salesorderid"].ToString());
                            int code = ((OptionSetValue)entity.Attributes["statuscode"]).Value;

                            // The order is loaded again to get ordernumber, because purchase
                            // orders store that number, not the order's Guid, in new_salesorderid.
                            Entity Order = orgService.Retrieve("salesorder", SalesOrderId, new ColumnSet("statuscode", "ordernumber", "customerid", "name", "totalamount", "owninguser"));
                            string strOrderNumber = Convert.ToString(Order.Attributes["ordernumber"]);

                            // Codes 100001 and 100002 share one rule, and code 4 has a stricter
                            // one. Any other status code skips the purchase order checks.
                            if (code == 100001 || code == 100002)
                            {
                                //We get all pos which are associated to this SO.
                                //Then we see if all of them is cancelled. then AllCanceled will be true.
                                //only then we Fullfill SO.

                                int AllComplete = 1;
                                // Both flags start at 1. Each purchase order whose status is not
                                // Canceled clears AllCanceled, and each one whose status is not
                                // Complete clears AllComplete. Orders with no new_status column
                                // leave both flags as they are.
                                int AllCanceled = 1;
                                int PONotFound = 0;

                                QueryExpression qryPOs = new QueryExpression
                                {
                                    EntityName = "new_purchaseorder",
                                    ColumnSet = new ColumnSet("new_status"),
                                    Criteria = new FilterExpression
                                    {
                                        FilterOperator = LogicalOperator.And,
                                        Conditions =
                                        {
                                   new ConditionExpression{
                                   AttributeName = "new_salesorderid",
                                   Operator = ConditionOperator.Equal,
                                   Values= {strOrderNumber}
                                }
                            }
                                    }
                                };

                                EntityCollection ec = orgService.RetrieveMultiple(qryPOs);


                                if (ec.Entities.Count > 0)
                                {
                                    foreach (Entity e in ec.Entities)
                                    {
                                        String status = "";
                                        if (e.Attributes.Contains("new_status"))
                                        {
                                            status = Convert.ToString(e.Attributes["new_status"]);

                                            if (status != null && status != "Canceled")
                                            {
                                                AllCanceled = 0;
                                            }

                                            if (status != null && status != "Complete")
                                            {
                                                AllComplete = 0;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    PONotFound = 1;
                                }

                                // Passes when there are no purchase orders, when all are Complete,
                                // or when all are Canceled. One Complete order and one Canceled
                                // order clear both flags and fail. If orders exist but none has
                                // new_status, both flags stay 1 with PONotFound 0, which matches
                                // no case and also fails.
                                if ((PONotFound == 1 && AllComplete == 1 && AllCanceled == 1) || (PONotFound == 0 && AllComplete == 1 && AllCanceled == 0) || (PONotFound == 0 && AllComplete == 0 && AllCanceled == 1))
                                {

                                }
                                else
                                {
                                    throw new InvalidPluginExecutionException("All the PO related to this order must be either cancelled or completed to fullfill the order.");
                                }
                            }
                            else if (code == 4)
                            {
                                // Counts the orders the same way as the branch above, but the test
                                // after the loop accepts fewer cases.
                                int AllComplete = 1;
                                int AllCanceled = 1;
                                int PONotFound = 0;

                                QueryExpression qryPOs = new QueryExpression
                                {
                                    EntityName = "new_purchaseorder",
                                    ColumnSet = new ColumnSet("new_status"),
                                    Criteria = new FilterExpression
                                    {
                                        FilterOperator = LogicalOperator.And,
                                        Conditions =
                                        {
                                   new ConditionExpression{
                                   AttributeName = "new_salesorderid",
                                   Operator = ConditionOperator.Equal,
                                   Values= {strOrderNumber}
                                }
                            }
                                    }
                                };

                                EntityCollection ec = orgService.RetrieveMultiple(qryPOs);


                                if (ec.Entities.Count > 0)
                                {
                                    foreach (Entity e in ec.Entities)
                                    {
                                        String status = "";
                                        if (e.Attributes.Contains("new_status"))
                                        {
                                            status = Convert.ToString(e.Attributes["new_status"]);

                                            if (status != null && status != "Canceled")
                                            {
                                                AllCanceled = 0;
                                            }

                                            if (status != null && status != "Complete")
                                            {
                                                AllComplete = 0;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    PONotFound = 1;
                                }

                                // Only no purchase orders, or all of them Canceled, pass for code
                                // 4. All Complete (AllComplete 1, AllCanceled 0) is rejected here,
                                // unlike under the first rule.
                                if ((PONotFound == 1 && AllComplete == 1 && AllCanceled == 1) || (PONotFound == 0 && AllComplete == 0 && AllCanceled == 1))
                                {

                                }
                                else
                                {
                                    throw new InvalidPluginExecutionException("All the PO related to this order must be cancelled.");
                                }
                            }
                        }
                    }

                }
                catch (System.ServiceModel.FaultException<OrganizationServiceFault> ex)
                {
                    // Faults raised by the organization service calls are rewrapped with the fault
                    // kept as the inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in plug-in.", ex);
                }

                catch (Exception ex)
                {
                    // Every other exception is rewrapped here using only its message, including
                    // the InvalidPluginExecutionException thrown above, so the original stack is
                    // not carried along.
                    throw new InvalidPluginExecutionException(String.Format("Purchase Assistant Plugin: {0}", ex.Message));
                }

            }
        }

        /// <summary>
        /// Encrypts ASCII text with AES in CBC mode and returns Base64. With the default PKCS7
        /// padding, a 20-byte input becomes 32 cipher bytes and 44 Base64 characters.
        /// </summary>
        public string EncryptString(string plainText)
        {

            string key = "<license-encryption-key>";

            //hash the key
            SHA256Managed sha = new SHA256Managed();
            // SHA-256 of the key string always gives 32 bytes, so the AES key is 256 bits whatever
            // the length of the string.
            byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(key));

            //generate the empty IV and Key for the AES encryption
            byte[] IV = new byte[16];
            byte[] Key = hash;

            //set up the AES encryptor
            Aes encryptor = Aes.Create();
            encryptor.Mode = CipherMode.CBC;
            encryptor.Key = Key;
            // DecryptString builds the same 16-byte IV and key hash, which it must for the bytes
            // to round-trip.
            encryptor.IV = IV;

            //create the memory stream that will hold the resulting raw data
            MemoryStream memoryStream = new MemoryStream();

            ICryptoTransform aesEncryptor = encryptor.CreateEncryptor();

            //set up a stream that is connected to the aesEncryptor
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesEncryptor, CryptoStreamMode.Write);

            //convert the string into raw bytes
            byte[] plainBytes = Encoding.ASCII.GetBytes(plainText);

            //write the bytes into the crypto stream so that they are encrypted bytes
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // FlushFinalBlock writes the padded last block. Without it, ToArray would lack the
            // final partial block and the padding.
            cryptoStream.FlushFinalBlock();

            //read out the encrypted bytes from the memory stream
            byte[] cipherBytes = memoryStream.ToArray();

            //close everything down, we're done
            memoryStream.Close();
            // The cipher bytes were already copied out by ToArray, so closing the streams here
            // does not affect the result.
            cryptoStream.Close();

            string plainTextEncrypted = Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);

            return plainTextEncrypted;
        }


        /// <summary>
        /// Reverses EncryptString. The decryptor writes into the memory stream instead of reading
        /// from it, so the plaintext is there once FlushFinalBlock has run.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string key = "<license-encryption-key>";
            //hash the key
            SHA256Managed sha = new SHA256Managed();
            byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(key));

            //generate the empty IV and Key for the AES decryption
            byte[] IV = new byte[16];
            byte[] Key = hash;

            //set up the AES decrytor
            Aes decryptor = Aes.Create();
            decryptor.Mode = CipherMode.CBC;
            decryptor.Key = Key;
            decryptor.IV = IV;

            //create the memory stream that will hold the resulting raw data
            MemoryStream memoryStream = new MemoryStream();

            ICryptoTransform aesDecryptor = decryptor.CreateDecryptor();

            //set up a stream that is connected to the aesDecryptor 
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesDecryptor, CryptoStreamMode.Write);

            //this is where we will store the plain text, right now it is empty
            string plainText = String.Empty;

            // Invalid Base64 throws FormatException. A wrong key or damaged ciphertext normally
            // fails the padding check in FlushFinalBlock with CryptographicException. The finally
            // block closes the streams either way, and the exception reaches the catch blocks in
            // Execute.
            try
            {
                //convert the base64 string containg the encrypted data back to raw bytes
                byte[] cipherBytes = Convert.FromBase64String(cipherText);

                //write the raw bytes into the crypto stream so that they are deccrypted bytes
                cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                cryptoStream.FlushFinalBlock();

                //read out the decrypted bytes from the memory stream 
                byte[] plainBytes = memoryStream.ToArray();

                //convert the plain text back to actual text
                plainText = Encoding.ASCII.GetString(plainBytes, 0, plainBytes.Length);
            }
            finally
            {
                //close everything down, we're done
                memoryStream.Close();
                cryptoStream.Close();
            }

            // The text is ASCII-decoded to match EncryptString, which already turned characters
            // outside ASCII into '?'.
            return plainText;
        }
    }

    /// <summary>
    /// Shape of the decrypted license JSON. The serializer fills it and writes it out by property
    /// name, so renaming a property changes which JSON key it reads.
    /// </summary>
    public class JSONLicense
    {
        public string LicenseKey { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }

        //Trial for new user
        public bool IsTrial { get; set; }

        /// <summary>
        /// Execute sets this to false and saves it back once the expiry date has passed.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Kept as text. Null or empty means no expiry; otherwise Execute parses it as
        /// dash-separated year, month and day numbers.
        /// </summary>
        public string ExpiryDate { get; set; }
    }
}
