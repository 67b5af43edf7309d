/*
 * Stand-in for the native HeatShrink.dll (not served by any registry here): encodes or decodes a
 * whole file in the heatshrink bit format with an 8-bit window and a 4-bit lookahead.
 *
 * Bits run most significant first. A 1 bit is followed by a literal byte (8 bits); a 0 bit by a
 * back-reference: 8 bits of (distance - 1), then 4 bits of (length - 1). The last byte is padded
 * with zero bits, and decoding stops when the input is used up.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WINDOW_BITS 8
#define LOOKAHEAD_BITS 4
#define WINDOW_SIZE (1 << WINDOW_BITS)
#define LOOKAHEAD_SIZE (1 << LOOKAHEAD_BITS)
#define MODE_ENCODE 1
#define MODE_DECODE 2

struct bits {
    FILE *file;
    int byte;
    int count;
};

static void put_bits(struct bits *out, unsigned value, int count)
{
    while (count-- > 0) {
        out->byte = (out->byte << 1) | ((value >> count) & 1);
        if (++out->count == 8) {
            fputc(out->byte, out->file);
            out->byte = 0;
            out->count = 0;
        }
    }
}

/* Returns the value of the next count bits, or -1 when the input ends first. */
static int get_bits(const unsigned char *in, size_t length, size_t *position, int count)
{
    int value = 0;
    if (*position + count > length * 8) {
        return -1;
    }
    while (count-- > 0) {
        value = (value << 1) | ((in[*position / 8] >> (7 - *position % 8)) & 1);
        (*position)++;
    }
    return value;
}

static void encode(const unsigned char *in, size_t length, FILE *file)
{
    struct bits out = { file, 0, 0 };
    size_t i = 0;
    while (i < length) {
        size_t best_length = 0, best_distance = 0, distance;
        for (distance = 1; distance <= WINDOW_SIZE && distance <= i; distance++) {
            size_t n = 0;
            while (n < LOOKAHEAD_SIZE && i + n < length && in[i + n] == in[i + n - distance]) {
                n++;
            }
            if (n > best_length) {
                best_length = n;
                best_distance = distance;
            }
        }
        /* A back-reference costs 13 bits, a literal 9, so only two or more bytes are worth it. */
        if (best_length >= 2) {
            put_bits(&out, 0, 1);
            put_bits(&out, (unsigned)(best_distance - 1), WINDOW_BITS);
            put_bits(&out, (unsigned)(best_length - 1), LOOKAHEAD_BITS);
            i += best_length;
        } else {
            put_bits(&out, 1, 1);
            put_bits(&out, in[i], 8);
            i++;
        }
    }
    if (out.count > 0) {
        put_bits(&out, 0, 8 - out.count);
    }
}

static int decode(const unsigned char *in, size_t length, FILE *file)
{
    unsigned char *out = NULL;
    size_t size = 0, capacity = 0, position = 0;
    int tag;
    while ((tag = get_bits(in, length, &position, 1)) >= 0) {
        int distance, count, value;
        if (size + LOOKAHEAD_SIZE > capacity) {
            capacity = capacity * 2 + 1024;
            out = realloc(out, capacity);
            if (out == NULL) {
                return 1;
            }
        }
        if (tag == 1) {
            if ((value = get_bits(in, length, &position, 8)) < 0) {
                break;
            }
            out[size++] = (unsigned char)value;
            continue;
        }
        distance = get_bits(in, length, &position, WINDOW_BITS);
        count = get_bits(in, length, &position, LOOKAHEAD_BITS);
        if (distance < 0 || count < 0) {
            break;
        }
        if ((size_t)distance + 1 > size) {
            free(out);
            return 1;
        }
        for (count++; count > 0; count--, size++) {
            out[size] = out[size - distance - 1];
        }
    }
    fwrite(out, 1, size, file);
    free(out);
    return 0;
}

int heatshrink(int mode, const char *input, const char *output)
{
    FILE *file;
    unsigned char *data;
    long length;
    int result = 0;

    if (mode != MODE_ENCODE && mode != MODE_DECODE) {
        return 1;
    }
    file = fopen(input, "rb");
    if (file == NULL) {
        return 2;
    }
    fseek(file, 0, SEEK_END);
    length = ftell(file);
    fseek(file, 0, SEEK_SET);
    data = malloc(length > 0 ? (size_t)length : 1);
    if (data == NULL || fread(data, 1, (size_t)length, file) != (size_t)length) {
        fclose(file);
        free(data);
        return 2;
    }
    fclose(file);

    file = fopen(output, "wb");
    if (file == NULL) {
        free(data);
        return 3;
    }
    if (mode == MODE_ENCODE) {
        encode(data, (size_t)length, file);
    } else {
        result = decode(data, (size_t)length, file);
    }
    if (fclose(file) != 0) {
        result = 3;
    }
    free(data);
    return result;
}
