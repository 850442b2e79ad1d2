/*
 * Connects native callers of the replication operations to a managed scManagedReplication object.
 * Each Native method takes the caller's wide-string pointers and out-pointers, creates a new
 * scManagedReplication, forwards the arguments, and returns that call's message as an unmanaged
 * wide string from ConvertToUnmanagedString. If any exception escapes, the method joins the
 * messages of the exception chain into one string. It copies that string into a buffer from the
 * native AllocateNativeBuffer export, using the C runtime's wcslen and wcscpy_s, and returns that
 * buffer instead. The instance pointer passed in is never read.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal class Module1 {
    /// <summary>
    /// Cdecl matches the C runtime's calling convention, and the size argument counts wide
    /// characters in the destination, not bytes; SetLastError lets Marshal.GetLastWin32Error read
    /// the error code after the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int wcscpy_s(char* destination, uint size, char* source);

    /// <summary>
    /// Every buffer built in the catch blocks comes from this native export rather than the managed
    /// HGlobal heap, so the string handed back lives in memory the native library allocated.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("pelsaDexUnManaged.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* AllocateNativeBuffer(uint size);

    /// <summary>
    /// Counts the wide characters before the terminating null, not counting the terminator itself,
    /// so a 10-character message gives 10.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint wcslen(char* text);

    /// <summary>
    /// Set once a count mismatch in GetSubscriptionStatus has been reported, so later mismatches
    /// only update the count. It is kept across calls and cleared by a call whose count matches.
    /// </summary>
    internal static bool countMismatchReported;

    /// <summary>
    /// Returns the same pointer unchanged and keeps no count, so calls need not be paired with
    /// ReleaseCscReplication.
    /// </summary>
    internal static unsafe pelsaDexUnManaged.CSCReplication* AcquireCscReplication(pelsaDexUnManaged.CSCReplication* __instance) {
        return __instance;
    }

    /// <summary>
    /// Does nothing, so releasing an instance has no effect on any later call here.
    /// </summary>
    internal static unsafe void ReleaseCscReplication(pelsaDexUnManaged.CSCReplication* __instance) {}

    /// <summary>
    /// Returns __instance without reading source, so no field is copied from source into
    /// __instance.
    /// </summary>
    internal static unsafe pelsaDexUnManaged.CSCReplication* AssignCscReplication(pelsaDexUnManaged.CSCReplication* __instance, pelsaDexUnManaged.CSCReplication* source) {
        return __instance;
    }

    /// <summary>
    /// On success it returns the converted message from DeleteSubscription and leaves *error as
    /// that call set it. On an exception it returns the joined message and sets *error to -3.
    /// </summary>
    internal static unsafe char* DeleteSubscriptionNative(pelsaDexUnManaged.CSCReplication* __instance, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* pwzDBName, char* szMasterServerName, char* szSubscriptionName, int* error) {
        System.String errorMsg = null;
        pelsaDexManaged.scManagedReplication replObject = null;
        try {
            replObject = new pelsaDexManaged.scManagedReplication();
            errorMsg = replObject.DeleteSubscription(bUseWindowsAuthenticationMaster, szDatabaseUIDMaster, szDatabasePWDMaster, pwzDBName, szMasterServerName, szSubscriptionName,
                                                     error);
            return replObject.ConvertToUnmanagedString(errorMsg);
        } catch (System.Exception ex) {
            errorMsg = "General Exception from pelsaDexUnManaged::CSCReplication::DeleteSubscription - Error: \n";
            errorMsg += ex.Message;
            System.Exception innerEx = ex.InnerException;
            // The messages are joined outermost first with no separator: for outer "A" with inner
            // "B" and innermost "C", the text after the prefix is "ABC".
            if (!System.Object.ReferenceEquals(innerEx, null)) {
                errorMsg += innerEx.Message;
                while (!System.Object.ReferenceEquals(innerEx.InnerException, null)) {
                    errorMsg += innerEx.InnerException.Message;
                    innerEx = innerEx.InnerException;
                }
            }
            System.IntPtr unmanagedDataStringPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(errorMsg);
            char* unmanagedStringBuffer = (char*)unmanagedDataStringPtr.ToPointer();
            // Byte size of the string plus its terminator: for a 10-character message, 10 * 2 + 2
            // = 22.
            uint bufferSize = wcslen(unmanagedStringBuffer) * 2u + 2u;
            // The request doubles the byte size, 22 becoming 44, unless the byte size is above
            // int.MaxValue, where the request is capped at uint.MaxValue instead.
            uint requestSize = (bufferSize <= int.MaxValue) ? (bufferSize * 2u) : uint.MaxValue;
            char* _unmanagedResult = (char*)AllocateNativeBuffer(requestSize);
            // The destination size passed is the character count times two, 20 for a 10-character
            // message, which leaves room for the 10 characters and their terminator.
            wcscpy_s(_unmanagedResult, wcslen(unmanagedStringBuffer) * 2u, unmanagedStringBuffer);
            // The HGlobal copy is released here because the returned text now lives in the native
            // buffer.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedDataStringPtr);
            *error = -3;
            return _unmanagedResult;
        }
    }

    /// <summary>
    /// Same shape as DeleteSubscriptionNative. On success *error is whatever CleanupSubscription
    /// wrote, and an exception yields the joined message with *error set to -3.
    /// </summary>
    internal static unsafe char* CleanupSubscriptionNative(pelsaDexUnManaged.CSCReplication* __instance, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* pwzDBName, char* szMasterServerName, char* szSubscriptionName, int* error) {
        System.String errorMsg = null;
        pelsaDexManaged.scManagedReplication replObject = null;
        try {
            replObject = new pelsaDexManaged.scManagedReplication();
            errorMsg = replObject.CleanupSubscription(bUseWindowsAuthenticationMaster, szDatabaseUIDMaster, szDatabasePWDMaster, pwzDBName, szMasterServerName, szSubscriptionName, error);
            return replObject.ConvertToUnmanagedString(errorMsg);
        } catch (System.Exception ex) {
            errorMsg = "General Exception from pelsaDexUnManaged::CSCReplication::CleanupSubscription - Error: \n";
            errorMsg += ex.Message;
            System.Exception innerEx = ex.InnerException;
            if (!System.Object.ReferenceEquals(innerEx, null)) {
                errorMsg += innerEx.Message;
                while (!System.Object.ReferenceEquals(innerEx.InnerException, null)) {
                    errorMsg += innerEx.InnerException.Message;
                    innerEx = innerEx.InnerException;
                }
            }
            System.IntPtr unmanagedDataStringPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(errorMsg);
            char* unmanagedStringBuffer = (char*)unmanagedDataStringPtr.ToPointer();
            uint bufferSize = wcslen(unmanagedStringBuffer) * 2u + 2u;
            uint requestSize = (bufferSize <= int.MaxValue) ? (bufferSize * 2u) : uint.MaxValue;
            char* _unmanagedResult = (char*)AllocateNativeBuffer(requestSize);
            wcscpy_s(_unmanagedResult, wcslen(unmanagedStringBuffer) * 2u, unmanagedStringBuffer);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedDataStringPtr);
            *error = -3;
            return _unmanagedResult;
        }
    }

    /// <summary>
    /// The managed GetSubscriptionList fills *pBufferLength and *nListCount. On an exception
    /// neither is written, and this method has no error-code parameter to set.
    /// </summary>
    internal static unsafe char* GetSubscriptionListNative(pelsaDexUnManaged.CSCReplication* __instance, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthentication, char* szDatabaseUID, char* szDatabasePWD, char* szMasterServerName, char* pwzDBName, int* pBufferLength, int* nListCount) {
        System.String errorMsg = null;
        pelsaDexManaged.scManagedReplication replObject = null;
        try {
            replObject = new pelsaDexManaged.scManagedReplication();
            errorMsg = replObject.GetSubscriptionList(bUseWindowsAuthentication, szDatabaseUID, szDatabasePWD, szMasterServerName, pwzDBName, pBufferLength, nListCount);
            return replObject.ConvertToUnmanagedString(errorMsg);
        } catch (System.Exception ex) {
            errorMsg = "General Exception from pelsaDexUnManaged::CSCReplication::GetSubscriptionList - Error: \n";
            errorMsg += ex.Message;
            System.Exception innerEx = ex.InnerException;
            if (!System.Object.ReferenceEquals(innerEx, null)) {
                errorMsg += innerEx.Message;
                while (!System.Object.ReferenceEquals(innerEx.InnerException, null)) {
                    errorMsg += innerEx.InnerException.Message;
                    innerEx = innerEx.InnerException;
                }
            }
            System.IntPtr unmanagedDataStringPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(errorMsg);
            char* unmanagedStringBuffer = (char*)unmanagedDataStringPtr.ToPointer();
            uint bufferSize = wcslen(unmanagedStringBuffer) * 2u + 2u;
            uint requestSize = (bufferSize <= int.MaxValue) ? (bufferSize * 2u) : uint.MaxValue;
            char* _unmanagedResult = (char*)AllocateNativeBuffer(requestSize);
            wcscpy_s(_unmanagedResult, wcslen(unmanagedStringBuffer) * 2u, unmanagedStringBuffer);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedDataStringPtr);
            // Unlike the other catch blocks, nothing here signals the failure except the returned
            // text, so callers must inspect the string itself.
            return _unmanagedResult;
        }
    }

    /// <summary>
    /// On entry *elemcount is how many _statusRecord slots statusrecord holds; on exit it is
    /// whatever the managed call wrote there. A null return means success, and a non-null one
    /// carries an error message.
    /// </summary>
    internal static unsafe char* GetSubscriptionStatusNative(pelsaDexUnManaged.CSCReplication* __instance, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* szMasterServerName, char* szSlaveServerName, _statusRecord* statusrecord, int* elemcount, int* errorvalue) {
        SSubscriptionStatusRecord2[] convertList = null;
        System.String errorMsg = null;
        pelsaDexManaged.scManagedReplication replObject = null;
        char* _unmanagedResult = null;
        try {
            int numElems = *elemcount;
            // A negative *elemcount makes this allocation throw, which leads to the catch block,
            // so the caller gets the joined message and *errorvalue set to -3.
            convertList = new SSubscriptionStatusRecord2[numElems];
            replObject = new pelsaDexManaged.scManagedReplication();
            // Every slot is filled before the call, so the managed method receives an array with
            // no null entries to populate or replace.
            for (int i = 0; i < numElems; i++) {
                convertList[i] = new SSubscriptionStatusRecord2();
            }
            errorMsg = replObject.GetSubscriptionStatus(bUseWindowsAuthenticationMaster, szDatabaseUIDMaster, szDatabasePWDMaster, szMasterServerName, szSlaveServerName,
                                                        ref convertList, elemcount, errorvalue);
            // Records are copied only when the call both set no error code and returned no
            // message; either one alone counts as failure.
            if (*errorvalue == 0 && System.String.IsNullOrEmpty(errorMsg)) {
                if (*elemcount > 0) {
                    for (int iElem = 0; iElem < *elemcount; iElem++) {
                        // Copies at most the original capacity: with 5 slots and *elemcount
                        // returned as 7, records 0 to 4 are written and *elemcount still reads 7.
                        if (iElem >= numElems) {
                            break;
                        }
                        // Each native record is a _statusRecord: the subscriber string pointer,
                        // then status, warning and latency, at the offsets that the platform's
                        // pointer size gives them.
                        statusrecord[iElem].status = convertList[iElem].status;
                        statusrecord[iElem].warning = convertList[iElem].warning;
                        statusrecord[iElem].latency = convertList[iElem].latency;
                        // Each record gets its own unmanaged copy of the subscriber name, separate
                        // from the method's return value.
                        statusrecord[iElem].subscriber = replObject.ConvertToUnmanagedString(convertList[iElem].subscriber);
                    }
                }
            } else {
                // On this path no record in statusrecord is written, and the caller sees the
                // returned message alongside the error code the managed call set.
                _unmanagedResult = replObject.ConvertToUnmanagedString(errorMsg);
            }
            if (numElems > 0) {
                convertList = null;
            }
            // Forces a full collection and waits for finalizers to finish before control returns
            // to native code.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            return _unmanagedResult;
        } catch (System.Exception ex) {
            errorMsg = "General Exception from pelsaDexUnManaged::CSCReplication::GetSubscriptionStatus - Error: \n";
            errorMsg += ex.Message;
            System.Exception innerEx = ex.InnerException;
            if (!System.Object.ReferenceEquals(innerEx, null)) {
                errorMsg += innerEx.Message;
                while (!System.Object.ReferenceEquals(innerEx.InnerException, null)) {
                    errorMsg += innerEx.InnerException.Message;
                    innerEx = innerEx.InnerException;
                }
            }
            System.IntPtr unmanagedDataStringPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(errorMsg);
            char* unmanagedStringBuffer = (char*)unmanagedDataStringPtr.ToPointer();
            uint bufferSize = wcslen(unmanagedStringBuffer) * 2u + 2u;
            uint requestSize = (bufferSize <= int.MaxValue) ? (bufferSize * 2u) : uint.MaxValue;
            char* _errorResult = (char*)AllocateNativeBuffer(requestSize);
            wcscpy_s(_errorResult, wcslen(unmanagedStringBuffer) * 2u, unmanagedStringBuffer);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedDataStringPtr);
            *errorvalue = -3;
            return _errorResult;
        }
    }

    /// <summary>
    /// Forwards separate credentials for the master and slave servers. As in the other methods, on
    /// success *errorvalue is left as the managed call set it and its message is returned.
    /// </summary>
    internal static unsafe char* TestReplicationConnectionNative(pelsaDexUnManaged.CSCReplication* __instance, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* szMasterServerName, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationSlave, char* szSlaveServerName, char* szSlaveServerLogon, char* szSlaveServerPassword, int* errorvalue) {
        System.String errorMsg = null;
        pelsaDexManaged.scManagedReplication replObject = null;
        try {
            replObject = new pelsaDexManaged.scManagedReplication();
            errorMsg = replObject.TestReplicationConnection(bUseWindowsAuthenticationMaster, szDatabaseUIDMaster, szDatabasePWDMaster, szMasterServerName,
                                                            bUseWindowsAuthenticationSlave, szSlaveServerName, szSlaveServerLogon, szSlaveServerPassword,
                                                            errorvalue);
            return replObject.ConvertToUnmanagedString(errorMsg);
        } catch (System.Exception ex) {
            errorMsg = "General Exception from pelsaDexUnManaged::CSCReplication::TestReplicationConnection - Error: \n";
            errorMsg += ex.Message;
            System.Exception innerEx = ex.InnerException;
            if (!System.Object.ReferenceEquals(innerEx, null)) {
                errorMsg += innerEx.Message;
                while (!System.Object.ReferenceEquals(innerEx.InnerException, null)) {
                    errorMsg += innerEx.InnerException.Message;
                    innerEx = innerEx.InnerException;
                }
            }
            System.IntPtr unmanagedDataStringPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(errorMsg);
            char* unmanagedStringBuffer = (char*)unmanagedDataStringPtr.ToPointer();
            uint bufferSize = wcslen(unmanagedStringBuffer) * 2u + 2u;
            uint requestSize = (bufferSize <= int.MaxValue) ? (bufferSize * 2u) : uint.MaxValue;
            char* _unmanagedResult = (char*)AllocateNativeBuffer(requestSize);
            wcscpy_s(_unmanagedResult, wcslen(unmanagedStringBuffer) * 2u, unmanagedStringBuffer);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedDataStringPtr);
            *errorvalue = -3;
            return _unmanagedResult;
        }
    }
}
