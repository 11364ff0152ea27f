/* Stand-in for LPA's Intelligence Server DLL (Int386w.dll), a Windows host program that can't be had here.
   It exports the six functions that executeLPA's IntServer imports and hands every goal to SWI-Prolog
   (libswipl), which consults Int386w.pl from this library's own folder. Texts come in as UTF-16 without
   a terminating NUL and are read up to their first full stop; a reply is UTF-16: a status letter (T, F or E),
   the text's length in 7 digits, then the text. Built by executeLPA.csproj into libInt386w.so. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <wchar.h>
#include <wctype.h>
#include <SWI-Stream.h>
#include <SWI-Prolog.h>

static unsigned short *reply;
static qid_t qid;
static fid_t frame;
static IOSTREAM *in;
static wchar_t *told;

static const unsigned short *answer(char status, const wchar_t *text, size_t n)
{
  char head[9];
  size_t k = 8;
  reply = realloc(reply, (8 + 2 * n + 1) * sizeof *reply);
  for (size_t i = 0; i < n; i++)
  {
    unsigned long c = (unsigned long)text[i];
    if (c > 0xFFFF)
    {
      reply[k++] = 0xD800 + ((c - 0x10000) >> 10);
      c = 0xDC00 + (c & 0x3FF);
    }
    reply[k++] = (unsigned short)c;
  }
  snprintf(head, sizeof head, "%c%07zu", status, k - 8);
  for (int i = 0; i < 8; i++)
    reply[i] = head[i];
  reply[k] = 0;
  return reply;
}

static const unsigned short *error(term_t ex)
{
  size_t n = 0;
  wchar_t *w = L"";
  if (!PL_get_wchars(ex, &n, &w, CVT_WRITEQ | BUF_STACK))
    n = 0;
  return answer('E', w, n);
}

/* The text up to and including its first full stop outside quotes, as wide characters. */
static wchar_t *read_text(const unsigned short *s, size_t *length)
{
  size_t n = 0;
  unsigned short quote = 0;
  for (; s[n]; n++)
  {
    if (quote ? s[n] == quote : (s[n] == '\'' || s[n] == '"' || s[n] == '`'))
      quote = quote ? 0 : s[n];
    else if (!quote && s[n] == '.' && (s[n + 1] == 0 || iswspace(s[n + 1])))
    {
      n++;
      break;
    }
  }
  wchar_t *w = malloc((n + 1) * sizeof *w);
  size_t k = 0;
  for (size_t i = 0; i < n; i++)
  {
    if (s[i] >= 0xD800 && s[i] < 0xDC00 && i + 1 < n)
    {
      w[k++] = 0x10000 + ((s[i] - 0xD800) << 10) + (s[i + 1] - 0xDC00);
      i++;
    }
    else
      w[k++] = s[i];
  }
  w[k] = 0;
  *length = k;
  return w;
}

/* Every call may come on another thread of the host: it gets an engine of its own, over the one database. */
static void attach(void)
{
  if (PL_thread_self() < 0)
    PL_thread_attach_engine(NULL);
}

static void redirect(const char *setter, IOSTREAM *s, const char *standard)
{
  fid_t f = PL_open_foreign_frame();
  term_t t = PL_new_term_ref();
  if (s)
    PL_unify_stream(t, s);
  else
    PL_put_atom_chars(t, standard);
  PL_call_predicate(NULL, PL_Q_NODEBUG, PL_predicate(setter, 1, "system"), t);
  PL_discard_foreign_frame(f);
}

int LoadProlog(const unsigned short *command, unsigned buf, unsigned unicode, unsigned tickle)
{
  if (PL_is_initialised(NULL, NULL))
    return 1;
  Dl_info info;
  char program[4096];
  dladdr((void *)LoadProlog, &info);
  snprintf(program, sizeof program, "%s/Int386w.pl", dirname(strdup(info.dli_fname)));
  char *argv[] = {"Int386w", "-q", "--no-signals", "--no-tty", "--no-packs", "-f", "none", "-s", program, NULL};
  return PL_initialise(9, argv) ? 1 : 0;
}

const unsigned short *InitGoal(unsigned id, const unsigned short *goal)
{
  size_t n;
  attach();
  frame = PL_open_foreign_frame();
  term_t t = PL_new_term_ref();
  wchar_t *w = read_text(goal, &n);
  int parsed = PL_wchars_to_term(w, t);
  free(w);
  if (!parsed)
  {
    const unsigned short *r = error(t);
    PL_discard_foreign_frame(frame);
    frame = 0;
    return r;
  }
  qid = PL_open_query(NULL, PL_Q_CATCH_EXCEPTION, PL_predicate("call", 1, "system"), t);
  return answer('T', L"", 0);
}

const unsigned short *CallGoal(unsigned id)
{
  char *buf = NULL;
  size_t size = 0;
  attach();
  if (!qid)
    return answer('F', L"", 0);
  IOSTREAM *out = Sopenmem(&buf, &size, "w");
  out->encoding = ENC_WCHAR;
  redirect("set_output", out, NULL);
  int found = PL_next_solution(qid);
  term_t ex = found ? 0 : PL_exception(qid);
  redirect("set_output", NULL, "user_output");
  Sclose(out);
  const unsigned short *r = ex ? error(ex) : answer(found ? 'T' : 'F', (wchar_t *)buf, size / sizeof(wchar_t));
  free(buf);
  return r;
}

const unsigned short *TellGoal(unsigned id, const unsigned short *text)
{
  size_t n;
  attach();
  told = read_text(text, &n);
  size_t size = n * sizeof(wchar_t);
  in = Sopenmem((char **)&told, &size, "r");
  in->encoding = ENC_WCHAR;
  redirect("set_input", in, NULL);
  return answer('T', L"", 0);
}

unsigned ExitGoal(unsigned id)
{
  attach();
  if (qid)
    PL_close_query(qid);
  if (frame)
    PL_discard_foreign_frame(frame);
  if (in)
  {
    redirect("set_input", NULL, "user_input");
    Sclose(in);
    free(told);
  }
  qid = 0;
  frame = 0;
  in = NULL;
  return 1;
}

unsigned HaltProlog(unsigned id)
{
  if (!PL_is_initialised(NULL, NULL))
    return 0;
  attach();
  return PL_cleanup(PL_CLEANUP_NO_RECLAIM_MEMORY) == PL_CLEANUP_SUCCESS;
}
