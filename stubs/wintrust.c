/*
 * Stand-in for Windows wintrust, for systems other than Windows: WinVerifyTrust for the
 * Authenticode action (WINTRUST_ACTION_GENERIC_VERIFY_V2) on an open PE file, and the WTHelper*
 * calls that read the provider state it leaves open. Written with OpenSSL from the public
 * Authenticode format. Trust anchors and CRLs come from the PEM file named by WINTRUST_STUB_STORE
 * (unset: no trusted roots); nothing goes to the network.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/pkcs7.h>
#include <openssl/ts.h>
#include <openssl/x509.h>

#define TRUST_E_PROVIDER_UNKNOWN 0x800B0001u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define TRUST_E_NOSIGNATURE 0x800B0100u
#define CERT_E_EXPIRED 0x800B0101u
#define CERT_E_UNTRUSTEDROOT 0x800B0109u
#define CERT_E_CHAINING 0x800B010Au
#define TRUST_E_BAD_DIGEST 0x80096010u
#define TRUST_E_COUNTER_SIGNER 0x80096003u
#define NTE_BAD_SIGNATURE 0x80090006u
#define CRYPT_E_BAD_MSG 0x8009200Du
#define CRYPT_E_REVOKED 0x80092010u
#define CRYPT_E_REVOCATION_OFFLINE 0x80092013u

#define STATE_ACTION_VERIFY 1
#define STATE_ACTION_CLOSE 2
#define REVOKE_WHOLE_CHAIN 1
#define REVOCATION_CHECK_NONE 0x10
#define TIMESTAMP_SIGNER 0x10
#define CERT_TRUST_REVOCATION_STATUS_UNKNOWN 0x40
#define CERT_TRUST_IS_OFFLINE_REVOCATION 0x01000000

/* The structures below mirror src/Interop/NativeStructs.cs for a 64-bit process. */
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid;
typedef struct { uint32_t low, high; } file_time;
typedef struct { uint32_t error_status, information_status; } trust_status;

typedef struct {
    uint32_t size; void *policy_callback_data, *sip_client_data; uint32_t ui_choice, revocation_checks;
    uint32_t union_choice; void *file_info; uint32_t state_action; void *state_data; void *url_reference;
    uint32_t provider_flags, ui_context; void *signature_settings;
} wintrust_data;

typedef struct { uint32_t size; void *file_path; intptr_t file_handle; void *known_subject; } wintrust_file_info;

typedef struct { uint32_t encoding_type; uint8_t *encoded; uint32_t encoded_size; void *info, *store; } cert_context;

typedef struct {
    uint32_t size; cert_context *certificate; trust_status status;
    void *revocation_info, *issuance_usage, *application_usage, *extended_error_info;
} chain_element;

typedef struct {
    uint32_t size; trust_status status; uint32_t element_count; chain_element **elements;
    void *trust_list_info; int32_t has_freshness_time; uint32_t freshness_time;
} simple_chain;

typedef struct {
    uint32_t size; trust_status status; uint32_t chain_count; simple_chain **chains;
    uint32_t lower_quality_chain_count; void *lower_quality_chains; int32_t has_freshness_time;
    uint32_t freshness_time, create_flags; guid chain_id;
} chain_context;

typedef struct {
    uint32_t size; cert_context *certificate; int32_t commercial, trusted_root, self_signed, test_certificate;
    uint32_t revoked_reason, confidence, error; void *trust_list_context; int32_t trust_list_signer;
    void *ctl_context; uint32_t ctl_error; int32_t is_cyclic; chain_element *chain_element;
} provider_cert;

typedef struct provider_signer {
    uint32_t size; file_time verify_as_of; uint32_t certificate_count; provider_cert *certificates;
    uint32_t signer_type; void *signer_info; uint32_t error, counter_signer_count;
    struct provider_signer *counter_signers; chain_context *chain_context;
} provider_signer;

typedef struct {
    uint32_t size; void *wintrust_data; int32_t opened_file; void *parent_window, *action_id, *provider;
    uint32_t error, registry_security_settings, registry_policy_settings; void *provider_functions;
    uint32_t trust_step_error_count; uint32_t *trust_step_errors; uint32_t store_count; void *stores;
    uint32_t encoding; void *message; uint32_t signer_count; provider_signer *signers;
    uint32_t private_data_count; void *private_data; uint32_t subject_choice; void *subject_data;
    char *usage_oid; int32_t recall_with_state; file_time system_time; char *ctl_signer_usage_oid;
    uint32_t provider_flags, final_error; void *request_usage; uint32_t trust_publication_settings;
    uint32_t ui_state_flags; void *signature_state, *signature_settings;
} provider_data;

/* The state handle: the provider data first, then every block it points to, freed on close. */
typedef struct { provider_data data; void **blocks; size_t block_count; } provider_state;

static const guid generic_verify_v2 = { 0x00AAC56B, 0xCD44, 0x11D0, { 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE } };

static void *state_alloc(provider_state *state, size_t size)
{
    void *block = calloc(1, size);
    state->blocks = realloc(state->blocks, (state->block_count + 1) * sizeof *state->blocks);
    state->blocks[state->block_count++] = block;
    return block;
}

static file_time to_file_time(time_t when)
{
    uint64_t ticks = ((uint64_t)when + 11644473600ull) * 10000000ull;
    return (file_time){ (uint32_t)ticks, (uint32_t)(ticks >> 32) };
}

static uint32_t read32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Builds the chain for cert as of when; returns 0 or the Windows status of the failure. */
static uint32_t verify_chain(X509_STORE *store, X509 *cert, STACK_OF(X509) *untrusted, time_t when, STACK_OF(X509) **chain)
{
    X509_STORE_CTX *context = X509_STORE_CTX_new();
    X509_STORE_CTX_init(context, store, cert, untrusted);
    X509_STORE_CTX_set_time(context, 0, when);
    int ok = X509_verify_cert(context);
    int error = X509_STORE_CTX_get_error(context);
    *chain = X509_STORE_CTX_get1_chain(context);
    X509_STORE_CTX_free(context);
    if (ok == 1) return 0;
    switch (error) {
    case X509_V_ERR_CERT_HAS_EXPIRED:
    case X509_V_ERR_CERT_NOT_YET_VALID: return CERT_E_EXPIRED;
    case X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
    case X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN: return CERT_E_UNTRUSTEDROOT;
    default: return CERT_E_CHAINING;
    }
}

/* Looks each certificate but the root up in its issuer's CRL from the store, marking each element
 * with no CRL as offline; returns 0, CRYPT_E_REVOKED or CRYPT_E_REVOCATION_OFFLINE. */
static uint32_t check_revocation(X509_STORE *store, STACK_OF(X509) *chain, chain_context *context)
{
    uint32_t result = 0;
    STACK_OF(X509_OBJECT) *objects = X509_STORE_get0_objects(store);
    for (int i = 0; i + 1 < sk_X509_num(chain); i++) {
        X509 *cert = sk_X509_value(chain, i), *issuer = sk_X509_value(chain, i + 1);
        X509_CRL *crl = NULL;
        for (int k = 0; k < sk_X509_OBJECT_num(objects) && crl == NULL; k++) {
            X509_CRL *candidate = X509_OBJECT_get0_X509_CRL(sk_X509_OBJECT_value(objects, k));
            if (candidate != NULL && X509_NAME_cmp(X509_CRL_get_issuer(candidate), X509_get_subject_name(issuer)) == 0 &&
                X509_CRL_verify(candidate, X509_get0_pubkey(issuer)) == 1) crl = candidate;
        }
        X509_REVOKED *revoked = NULL;
        if (crl != NULL && X509_CRL_get0_by_cert(crl, &revoked, cert) == 1) return CRYPT_E_REVOKED;
        if (crl == NULL) {
            uint32_t bits = CERT_TRUST_REVOCATION_STATUS_UNKNOWN | CERT_TRUST_IS_OFFLINE_REVOCATION;
            context->chains[0]->elements[i]->status.error_status |= bits;
            context->chains[0]->status.error_status |= bits;
            context->status.error_status |= bits;
            result = CRYPT_E_REVOCATION_OFFLINE;
        }
    }
    return result;
}

/* Fills signer with the chain, as the provider state holds it. */
static void fill_signer(provider_state *state, provider_signer *signer, STACK_OF(X509) *chain, time_t when, uint32_t type)
{
    int count = chain == NULL ? 0 : sk_X509_num(chain);
    signer->size = sizeof *signer;
    signer->verify_as_of = to_file_time(when);
    signer->signer_type = type;
    signer->certificate_count = (uint32_t)count;
    signer->certificates = state_alloc(state, (size_t)(count ? count : 1) * sizeof(provider_cert));
    chain_context *context = signer->chain_context = state_alloc(state, sizeof *context);
    context->size = sizeof *context;
    context->chain_count = 1;
    context->chains = state_alloc(state, sizeof(simple_chain *));
    simple_chain *simple = context->chains[0] = state_alloc(state, sizeof *simple);
    simple->size = sizeof *simple;
    simple->element_count = (uint32_t)count;
    simple->elements = state_alloc(state, (size_t)(count ? count : 1) * sizeof(chain_element *));
    for (int i = 0; i < count; i++) {
        cert_context *cert = state_alloc(state, sizeof *cert);
        cert->encoding_type = 1;
        int size = i2d_X509(sk_X509_value(chain, i), NULL);
        uint8_t *out = cert->encoded = state_alloc(state, (size_t)size);
        cert->encoded_size = (uint32_t)i2d_X509(sk_X509_value(chain, i), &out);
        chain_element *element = simple->elements[i] = state_alloc(state, sizeof *element);
        element->size = sizeof *element;
        element->certificate = cert;
        provider_cert *entry = &signer->certificates[i];
        entry->size = sizeof *entry;
        entry->certificate = cert;
        entry->chain_element = element;
        entry->self_signed = entry->trusted_root = i == count - 1 && X509_self_signed(sk_X509_value(chain, i), 0) == 1;
    }
}

/* Reads the RFC 3161 timestamp of signer info into counter: verifies its signature, its imprint of
 * the signer's signature and its chain as of its time. Returns 0 or the failure; *when gets the
 * time. Returns -1 when there is no timestamp. */
static int64_t read_timestamp(provider_state *state, PKCS7_SIGNER_INFO *info, X509_STORE *store, provider_signer *counter, time_t *when, STACK_OF(X509) **chain)
{
    ASN1_OBJECT *oid = OBJ_txt2obj("1.3.6.1.4.1.311.3.3.1", 1);
    STACK_OF(X509_ATTRIBUTE) *attributes = PKCS7_get_attributes(info);
    int index = X509at_get_attr_by_OBJ(attributes, oid, -1);
    ASN1_OBJECT_free(oid);
    if (index < 0) return -1;
    ASN1_TYPE *value = X509_ATTRIBUTE_get0_type(X509at_get_attr(attributes, index), 0);
    if (value == NULL || value->type != V_ASN1_SEQUENCE) return TRUST_E_COUNTER_SIGNER;
    const unsigned char *p = value->value.sequence->data;
    PKCS7 *token = d2i_PKCS7(NULL, &p, value->value.sequence->length);
    TS_TST_INFO *tst = token == NULL ? NULL : PKCS7_to_TS_TST_INFO(token);
    uint32_t result = TRUST_E_COUNTER_SIGNER;
    struct tm tm;
    if (tst != NULL && PKCS7_verify(token, NULL, NULL, NULL, NULL, PKCS7_NOVERIFY) == 1 &&
        ASN1_TIME_to_tm(TS_TST_INFO_get_time(tst), &tm) == 1) {
        TS_MSG_IMPRINT *imprint = TS_TST_INFO_get_msg_imprint(tst);
        const EVP_MD *md = EVP_get_digestbyobj(TS_MSG_IMPRINT_get_algo(imprint)->algorithm);
        ASN1_OCTET_STRING *expected = TS_MSG_IMPRINT_get_msg(imprint);
        unsigned char digest[EVP_MAX_MD_SIZE];
        unsigned int length = 0;
        const ASN1_OCTET_STRING *signature = info->enc_digest;
        if (md != NULL && EVP_Digest(signature->data, (size_t)signature->length, digest, &length, md, NULL) == 1 &&
            (int)length == expected->length && memcmp(digest, expected->data, length) == 0) {
            *when = timegm(&tm);
            STACK_OF(X509) *signers = PKCS7_get0_signers(token, NULL, 0);
            result = verify_chain(store, sk_X509_value(signers, 0), token->d.sign->cert, *when, chain);
            sk_X509_free(signers);
            fill_signer(state, counter, *chain, *when, TIMESTAMP_SIGNER);
        }
    }
    TS_TST_INFO_free(tst);
    PKCS7_free(token);
    return result;
}

/* Checks the file behind the handle; fills the provider state and returns the Windows status. */
static uint32_t verify_file(provider_state *state, wintrust_data *data)
{
    wintrust_file_info *file = data->file_info;
    struct stat status;
    if (file == NULL || fstat((int)file->file_handle, &status) != 0) return TRUST_E_SUBJECT_FORM_UNKNOWN;
    size_t size = (size_t)status.st_size;
    uint8_t *image = state_alloc(state, size + 1);
    if (pread((int)file->file_handle, image, size, 0) != (ssize_t)size) return TRUST_E_SUBJECT_FORM_UNKNOWN;

    /* PE layout: the checksum, the certificate-table directory entry and the table itself are
     * left out of the Authenticode digest. */
    if (size < 0x40 || image[0] != 'M' || image[1] != 'Z') return TRUST_E_SUBJECT_FORM_UNKNOWN;
    size_t header = read32(image + 0x3C), optional = header + 24;
    if (header > size - 24 || memcmp(image + header, "PE\0\0", 4) != 0 || optional + 2 > size) return TRUST_E_SUBJECT_FORM_UNKNOWN;
    int pe32plus = image[optional] == 0x0B && image[optional + 1] == 0x02;
    size_t checksum = optional + 64, directory = optional + (pe32plus ? 112 : 96);
    if (directory + 5 * 8 > size || read32(image + optional + (pe32plus ? 108 : 92)) < 5) return TRUST_E_SUBJECT_FORM_UNKNOWN;
    size_t entry = directory + 4 * 8, table = read32(image + entry), table_size = read32(image + entry + 4);
    if (table_size == 0) return TRUST_E_NOSIGNATURE;
    if (table < entry + 8 || table > size || table_size > size - table || table_size < 8) return CRYPT_E_BAD_MSG;

    const unsigned char *p = image + table + 8;
    PKCS7 *message = d2i_PKCS7(NULL, &p, (long)table_size - 8);
    if (message == NULL) return CRYPT_E_BAD_MSG;
    uint32_t result = CRYPT_E_BAD_MSG;
    STACK_OF(X509) *signers = NULL, *chain = NULL, *counter_chain = NULL;
    X509_STORE *store = X509_STORE_new();
    const char *store_path = getenv("WINTRUST_STUB_STORE");
    if (store_path != NULL) X509_STORE_load_file(store, store_path);
    ASN1_OBJECT *indirect_data = OBJ_txt2obj("1.3.6.1.4.1.311.2.1.4", 1);

    if (!PKCS7_type_is_signed(message) || message->d.sign->contents == NULL ||
        OBJ_cmp(message->d.sign->contents->type, indirect_data) != 0 ||
        message->d.sign->contents->d.other == NULL || message->d.sign->contents->d.other->type != V_ASN1_SEQUENCE ||
        sk_PKCS7_SIGNER_INFO_num(message->d.sign->signer_info) != 1) goto done;

    /* SpcIndirectDataContent: SEQUENCE { SpcAttributeTypeAndOptionalValue, DigestInfo }. The
     * signature covers the content of that SEQUENCE, without its tag and length. */
    ASN1_STRING *indirect = message->d.sign->contents->d.other->value.sequence;
    const unsigned char *content = indirect->data, *cursor;
    long content_length, inner_length;
    int tag, class;
    if (ASN1_get_object(&content, &content_length, &tag, &class, indirect->length) & 0x80) goto done;
    cursor = content;
    if (ASN1_get_object(&cursor, &inner_length, &tag, &class, content_length) & 0x80) goto done;
    cursor += inner_length;
    X509_SIG *digest_info = d2i_X509_SIG(NULL, &cursor, content_length - (cursor - content));
    if (digest_info == NULL) goto done;
    const X509_ALGOR *algorithm;
    const ASN1_OCTET_STRING *expected;
    X509_SIG_get0(digest_info, &algorithm, &expected);
    const EVP_MD *md = EVP_get_digestbyobj(algorithm->algorithm);
    unsigned char digest[EVP_MAX_MD_SIZE];
    unsigned int digest_length = 0;
    EVP_MD_CTX *hash = EVP_MD_CTX_new();
    int hashed = md != NULL && EVP_DigestInit_ex(hash, md, NULL) &&
        EVP_DigestUpdate(hash, image, checksum) &&
        EVP_DigestUpdate(hash, image + checksum + 4, entry - checksum - 4) &&
        EVP_DigestUpdate(hash, image + entry + 8, table - entry - 8) &&
        EVP_DigestUpdate(hash, image + table + table_size, size - table - table_size) &&
        EVP_DigestFinal_ex(hash, digest, &digest_length);
    EVP_MD_CTX_free(hash);
    int matches = hashed && (int)digest_length == expected->length && memcmp(digest, expected->data, digest_length) == 0;
    X509_SIG_free(digest_info);
    if (!matches) { result = TRUST_E_BAD_DIGEST; goto done; }

    BIO *signed_content = BIO_new_mem_buf(content, (int)content_length);
    int signature_ok = PKCS7_verify(message, NULL, NULL, signed_content, NULL, PKCS7_NOVERIFY | PKCS7_BINARY);
    BIO_free(signed_content);
    signers = PKCS7_get0_signers(message, NULL, 0);
    if (signature_ok != 1 || sk_X509_num(signers) != 1) { result = NTE_BAD_SIGNATURE; goto done; }

    PKCS7_SIGNER_INFO *info = sk_PKCS7_SIGNER_INFO_value(message->d.sign->signer_info, 0);
    provider_signer *signer = state->data.signers = state_alloc(state, sizeof *signer);
    provider_signer *counter = state_alloc(state, sizeof *counter);
    state->data.signer_count = 1;
    time_t when = time(NULL);
    int64_t timestamp = read_timestamp(state, info, store, counter, &when, &counter_chain);
    if (timestamp >= 0) {
        signer->counter_signer_count = 1;
        signer->counter_signers = counter;
        counter->error = (uint32_t)timestamp;
    }
    result = verify_chain(store, sk_X509_value(signers, 0), message->d.sign->cert, when, &chain);
    fill_signer(state, signer, chain, when, 0);
    signer->error = result;
    if (result == 0 && timestamp > 0) result = (uint32_t)timestamp;
    if (result == 0 && data->revocation_checks == REVOKE_WHOLE_CHAIN && !(data->provider_flags & REVOCATION_CHECK_NONE)) {
        signer->error = check_revocation(store, chain, signer->chain_context);
        if (timestamp == 0) counter->error = check_revocation(store, counter_chain, counter->chain_context);
        result = signer->error == CRYPT_E_REVOKED || counter->error == CRYPT_E_REVOKED ? CRYPT_E_REVOKED
            : signer->error ? signer->error : counter->error;
    }

done:
    sk_X509_free(signers);
    sk_X509_pop_free(chain, X509_free);
    sk_X509_pop_free(counter_chain, X509_free);
    ASN1_OBJECT_free(indirect_data);
    X509_STORE_free(store);
    PKCS7_free(message);
    return result;
}

int32_t WinVerifyTrust(void *window, guid *action, wintrust_data *data)
{
    (void)window;
    if (action == NULL || memcmp(action, &generic_verify_v2, sizeof *action) != 0) return (int32_t)TRUST_E_PROVIDER_UNKNOWN;
    if (data->state_action == STATE_ACTION_CLOSE) {
        provider_state *state = data->state_data;
        if (state != NULL) {
            for (size_t i = 0; i < state->block_count; i++) free(state->blocks[i]);
            free(state->blocks);
            free(state);
        }
        data->state_data = NULL;
        return 0;
    }
    provider_state *state = calloc(1, sizeof *state);
    state->data.size = sizeof state->data;
    state->data.wintrust_data = data;
    state->data.provider_flags = data->provider_flags;
    data->state_data = state;
    uint32_t result = data->state_action == STATE_ACTION_VERIFY ? verify_file(state, data) : TRUST_E_PROVIDER_UNKNOWN;
    state->data.final_error = result;
    return (int32_t)result;
}

provider_data *WTHelperProvDataFromStateData(void *state_data)
{
    return state_data;
}

provider_signer *WTHelperGetProvSignerFromChain(provider_data *data, uint32_t signer_index, int32_t counter_signer, uint32_t counter_signer_index)
{
    if (data == NULL || signer_index >= data->signer_count) return NULL;
    provider_signer *signer = &data->signers[signer_index];
    if (!counter_signer) return signer;
    return counter_signer_index < signer->counter_signer_count ? &signer->counter_signers[counter_signer_index] : NULL;
}

provider_cert *WTHelperGetProvCertFromChain(provider_signer *signer, uint32_t certificate_index)
{
    return signer != NULL && certificate_index < signer->certificate_count ? &signer->certificates[certificate_index] : NULL;
}
