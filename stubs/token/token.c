/* Stand-in for a ГосСУОК USB token behind CryptoAPI: crypt32.dll's CryptAcquireCertificatePrivateKey and
 * advapi32.dll's CryptReleaseContext, the two calls of CryptoHelper.IsTokenPhysicallyInserted.
 * Built as libcrypt32.so, linked as libadvapi32.so too; Mono finds both through LD_LIBRARY_PATH.
 * The token counts as inserted while the file $HOME/.usb-token-inserted exists: the private key is there
 * for every certificate; without the file there is no key. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define AT_SIGNATURE 2

static int key_context;

static int token_inserted(void)
{
    char path[4096];
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.usb-token-inserted", home ? home : "");
    return access(path, F_OK) == 0;
}

int CryptAcquireCertificatePrivateKey(void *cert, unsigned flags, void *reserved,
                                      void **prov, unsigned *key_spec, int *caller_free)
{
    (void)flags;
    (void)reserved;
    if (cert == NULL || !token_inserted()) {
        *prov = NULL;
        *key_spec = 0;
        *caller_free = 0;
        return 0;
    }
    *prov = &key_context;
    *key_spec = AT_SIGNATURE;
    *caller_free = 1;
    return 1;
}

int CryptReleaseContext(void *prov, unsigned flags)
{
    (void)flags;
    return prov == &key_context;
}
