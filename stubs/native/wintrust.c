/* Stand-in (Linux host) for wintrust.dll's WinVerifyTrust; built as wintrust.dll.so.
 * This host has no Authenticode, so no file's signature verifies: every check answers
 * TRUST_E_NOSIGNATURE; closing the state (dwStateAction 2) succeeds. */
#include <stdint.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define WTD_STATEACTION_CLOSE 2

struct trust_data
{
    uint32_t cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    void *pFile;
    uint32_t dwStateAction;
};

int32_t WinVerifyTrust(void *window, const void *action, const struct trust_data *data)
{
    (void)window;
    (void)action;
    return data->dwStateAction == WTD_STATEACTION_CLOSE ? 0 : TRUST_E_NOSIGNATURE;
}
