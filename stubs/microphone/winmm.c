/* STAND-IN for the Windows microphone (winmm.dll), which is not here: the waveIn functions that
 * NAudio's WaveInEvent calls, with one input, "Stand-in microphone", that plays back a raw 16 kHz
 * 16-bit mono PCM file named by MICROPHONE_STANDIN_PCM (silence when it is unset or at its end).
 * Each queued buffer is filled and marked done at once. The stand-in cannot signal NAudio's
 * callback event, so the buffers come back only when recording stops: a recording holds just the
 * buffers queued at its start (about 300 ms).
 * Build: gcc -shared -fPIC -o libwinmm-standin.so winmm.c; Mono maps winmm.dll to it through
 * NAudio.dll.config beside NAudio.dll. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NOERROR 0
#define BADDEVICEID 2
#define INVALHANDLE 5
#define INVALPARAM 11
#define BADFORMAT 32
#define WAVE_MAPPER ((uintptr_t)-1)
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16

typedef struct {
	char *data;
	uint32_t length, recorded;
	uintptr_t user;
	uint32_t flags, loops;
	void *next;
	uintptr_t reserved;
} WaveHeader;

typedef struct {
	uint16_t tag, channels;
	uint32_t rate, bytesPerSecond;
	uint16_t blockAlign, bits;
} WaveFormat;

typedef struct {
	FILE *source;
} Input;

static const char name[] = "Stand-in microphone";

static int known(uintptr_t device) { return device == 0 || device == WAVE_MAPPER || device == (uint32_t)WAVE_MAPPER; }

unsigned int waveInGetNumDevs(void) { return 1; }

/* The capabilities hold the name in UTF-16 (80 or 128 bytes in all) or in single bytes. */
unsigned int waveInGetDevCaps(uintptr_t device, unsigned char *caps, unsigned int size) {
	if (!known(device)) return BADDEVICEID;
	int wide = size == 80 || size == 128;
	unsigned int nameEnd = 8 + (wide ? 64 : 32);
	if (caps == NULL || size < nameEnd + 8) return INVALPARAM;
	memset(caps, 0, size);
	for (unsigned int i = 0; i < sizeof name - 1; i++) caps[8 + (wide ? 2 * i : i)] = (unsigned char)name[i];
	caps[nameEnd + 4] = 1; /* one channel */
	return NOERROR;
}
unsigned int waveInGetDevCapsA(uintptr_t device, unsigned char *caps, unsigned int size) __attribute__((alias("waveInGetDevCaps")));
unsigned int waveInGetDevCapsW(uintptr_t device, unsigned char *caps, unsigned int size) __attribute__((alias("waveInGetDevCaps")));

unsigned int waveInOpen(Input **handle, uintptr_t device, const WaveFormat *format, uintptr_t callback, uintptr_t instance, uint32_t flags) {
	(void)callback; (void)instance; (void)flags;
	if (!known(device)) return BADDEVICEID;
	if (handle == NULL || format == NULL) return INVALPARAM;
	if (format->tag != 1 || format->channels != 1 || format->rate != 16000 || format->bits != 16) return BADFORMAT;
	Input *input = calloc(1, sizeof *input);
	const char *path = getenv("MICROPHONE_STANDIN_PCM");
	if (path != NULL && *path) input->source = fopen(path, "rb");
	*handle = input;
	return NOERROR;
}

unsigned int waveInPrepareHeader(Input *input, WaveHeader *header, unsigned int size) {
	if (input == NULL) return INVALHANDLE;
	if (header == NULL || size < sizeof *header || header->data == NULL) return INVALPARAM;
	header->flags = (header->flags & ~WHDR_DONE) | WHDR_PREPARED;
	return NOERROR;
}

unsigned int waveInUnprepareHeader(Input *input, WaveHeader *header, unsigned int size) {
	if (input == NULL) return INVALHANDLE;
	if (header == NULL || size < sizeof *header) return INVALPARAM;
	header->flags &= ~WHDR_PREPARED;
	return NOERROR;
}

/* The buffer is filled from the file at once and handed back as done. */
unsigned int waveInAddBuffer(Input *input, WaveHeader *header, unsigned int size) {
	if (input == NULL) return INVALHANDLE;
	if (header == NULL || size < sizeof *header || !(header->flags & WHDR_PREPARED)) return INVALPARAM;
	size_t read = input->source ? fread(header->data, 1, header->length, input->source) : 0;
	memset(header->data + read, 0, header->length - read);
	header->recorded = header->length;
	header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
	return NOERROR;
}

/* Buffers are done as soon as they are queued, so there is nothing to start, stop or return. */
unsigned int waveInStart(Input *input) { return input == NULL ? INVALHANDLE : NOERROR; }
unsigned int waveInStop(Input *input) { return waveInStart(input); }
unsigned int waveInReset(Input *input) { return waveInStart(input); }

unsigned int waveInClose(Input *input) {
	if (input == NULL) return INVALHANDLE;
	if (input->source) fclose(input->source);
	free(input);
	return NOERROR;
}
